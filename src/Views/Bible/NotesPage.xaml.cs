/*
 * Shows every stored note with its verse reference, verse text and last-update date, and lets the
 * user edit or delete one. The list is rebuilt from the injected service each time the page
 * appears and after every change, so it always reflects what the service holds. Edits and
 * deletions are passed to the service by verse id.
 */
using MelviNex.Services;

namespace MelviNex.Views.Bible;

public partial class NotesPage : ContentPage
{
    private readonly IBibleService _bible;

    public NotesPage(IBibleService bible)
    {
        InitializeComponent();
        _bible = bible;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var notes = await _bible.GetAllNotesAsync();
        NotesCollection.ItemsSource = notes.Select(n => new NoteItem
        {
            NoteId      = n.Id,
            VerseId     = n.VerseId,
            Reference   = $"{n.Verse?.Chapter?.Book?.NameFr} {n.Verse?.Chapter?.Number}:{n.Verse?.Number}",
            VerseText   = n.Verse?.Text ?? string.Empty,
            NoteContent = n.Content,
            DateLabel   = n.UpdatedAt.ToLocalTime().ToString("dd MMM yyyy"),
        }).ToList();
    }

    private async void OnEditNoteTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not NoteItem item) return;
        var result = await DisplayPromptAsync(
            $"Note — {item.Reference}", "Votre note :",
            "OK", "Cancel", null, 500, Keyboard.Text, item.NoteContent);
        // A null result means Cancel was pressed, so nothing is saved; a blank answer removes the
        // note.
        if (result is null) return;
        if (string.IsNullOrWhiteSpace(result)) await _bible.DeleteNoteAsync(item.VerseId);
        else                                    await _bible.SaveNoteAsync(item.VerseId, result);
        await LoadAsync();
    }

    private async void OnDeleteNoteTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is not NoteItem item) return;
        // The result is true only when the "Supprimer" button is chosen.
        bool conf = await DisplayAlert("Supprimer la note", "Supprimer cette note définitivement ?", "Supprimer", "Annuler");
        if (!conf) return;
        await _bible.DeleteNoteAsync(item.VerseId);
        await LoadAsync();
    }

    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();
}
