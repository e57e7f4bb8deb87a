/*
 * A display row for one note: note and verse ids, plus ready-made reference, verse, note and date
 * strings.
 */
namespace MelviNex.Views.Bible;

public class NoteItem
{
    public int NoteId { get; set; }
    public int VerseId { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string VerseText { get; set; } = string.Empty;
    public string NoteContent { get; set; } = string.Empty;
    public string DateLabel { get; set; } = string.Empty;
}
