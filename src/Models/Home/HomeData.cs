/*
 * Home screen data: an optional verse of the day with its reference text, and an optional
 * liturgical entry made of the Semaine and Couleur strings; either part may be null.
 */
namespace MelviNex.Models.Home;

public class HomeData
{
    public VerseOfDayDto? VerseOfDay { get; set; }
    public LiturgicalDto? Liturgical { get; set; }
}

public class VerseOfDayDto
{
    public string Text { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
}

public class LiturgicalDto
{
    public string Semaine { get; set; } = string.Empty;
    public string Couleur { get; set; } = string.Empty;
}
