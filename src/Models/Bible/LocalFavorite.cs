/*
 * Marks one verse as a favourite, stamped in UTC when the object is created.
 */
namespace MelviNex.Models.Bible;

public class LocalFavorite
{
    public int Id { get; set; }
    public int VerseId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public BibleVerse Verse { get; set; } = null!;
}
