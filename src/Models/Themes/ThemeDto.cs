/*
 * A theme with its title, display label for its type, a quoted verse with its reference, body text
 * and author. ThemesResponse pairs the Items of one page, as GetThemesAsync returns them per page
 * number, with an int Total.
 */
namespace MelviNex.Models.Themes;

public class ThemeDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string TypeLabel { get; set; } = string.Empty;
    public string VerseRef { get; set; } = string.Empty;
    public string VerseText { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
}

public class ThemesResponse
{
    public List<ThemeDto> Items { get; set; } = new();
    public int Total { get; set; }
}
