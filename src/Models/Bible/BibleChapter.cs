/*
 * A numbered chapter of one book with its verses; BookId and Book link it back to that book.
 */
namespace MelviNex.Models.Bible;

public class BibleChapter
{
    public int Id { get; set; }
    public int BookId { get; set; }
    public int Number { get; set; }
    public BibleBook Book { get; set; } = null!;
    public List<BibleVerse> Verses { get; set; } = new();
}
