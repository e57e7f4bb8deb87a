/*
 * A numbered verse with its text and an IsPainDeVie flag; ChapterId and Chapter point back to the
 * chapter holding it.
 */
namespace MelviNex.Models.Bible;

public class BibleVerse
{
    public int Id { get; set; }
    public int ChapterId { get; set; }
    public int Number { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsPainDeVie { get; set; }
    public BibleChapter Chapter { get; set; } = null!;
}
