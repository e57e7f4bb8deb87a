/*
 * Wraps one BibleVerse for binding, exposing its id, number and text along with the favorite and
 * note state shown beside it. Setting IsFavorite or Note also raises change events for HeartIcon
 * and HasNote, which depend on them, so bound icons and note markers refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelviNex.Models.Bible;

namespace MelviNex.ViewModels;

public class VerseViewModel : INotifyPropertyChanged
{
    private bool _isFavorite;
    private string? _note;

    public BibleVerse Verse { get; }
    public int Id => Verse.Id;
    public int Number => Verse.Number;
    public string Text => Verse.Text;

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            _isFavorite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeartIcon)));
        }
    }

    public string? Note
    {
        get => _note;
        set
        {
            _note = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasNote)));
        }
    }

    /// <summary>
    /// True for any non-empty note, so both null and an empty string count as no note.
    /// </summary>
    public bool HasNote => !string.IsNullOrEmpty(_note);

    public string HeartIcon => _isFavorite ? "heart_filled.svg" : "heart_outline.svg";

    /// <summary>
    /// The constructor sets the fields directly, so no change events fire for the starting state.
    /// </summary>
    public VerseViewModel(BibleVerse verse, bool isFavorite, string? note = null)
    {
        Verse = verse;
        _isFavorite = isFavorite;
        _note = note;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
