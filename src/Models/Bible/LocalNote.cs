namespace MelviNex.Models.Bible;

public class LocalNote
{
    public int Id { get; set; }
    public int VerseId { get; set; }
    public string Content { get; set; } = string.Empty;
    // Stamped at creation too, so a new note sorts among the edited ones by its own date.
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public BibleVerse Verse { get; set; } = null!;
}
