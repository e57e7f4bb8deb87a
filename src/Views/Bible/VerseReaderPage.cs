/*
 * Shows one Bible chapter as a list of verse cards or as one continuous paragraph, and lets the
 * reader toggle favorites, edit notes, share a verse and move to the next chapter. Each time the
 * page appears, LoadChapterAsync asks the sync service to make sure the verses exist, reads the
 * chapter, then builds one VerseViewModel per verse with its favorite flag and note. Both
 * renderers draw from that shared _verseVMs list, so switching modes redraws without reloading.
 * Card handlers write changes to the service first and then patch the view model and the visible
 * controls directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using MelviNex.Models.Bible;
using MelviNex.Services;
using MelviNex.ViewModels;

namespace MelviNex.Views.Bible;

public partial class VerseReaderPage : ContentPage
{
    private readonly IBibleService _bible;
    private readonly BibleSyncService _sync;
    private readonly IAuthService _auth;
    private readonly BibleBook _book;
    /// <summary>
    /// Starts as the chapter passed in and is replaced when moving to the next chapter, so reloads
    /// always follow it.
    /// </summary>
    private int _currentChapterId;
    /// <summary>
    /// Null until a load succeeds; the next-chapter handler does nothing while it is null.
    /// </summary>
    private BibleChapter? _chapter;
    private bool _compactMode = false;
    /// <summary>
    /// Rebuilt on every load and read by both RenderVerseList and RenderCompact, so edits made on
    /// cards also show in compact mode after a toggle.
    /// </summary>
    private List<VerseViewModel> _verseVMs = [];
    private Color _bookColor;

    // ── Constructeur ─────────────────────────────────────────────
    public VerseReaderPage(IBibleService bible, BibleSyncService sync, int chapterId, BibleBook book)
    {
        InitializeComponent();
        _bible = bible;
        _sync = sync;
        // The auth service comes from the app container rather than the constructor;
        // GetRequiredService throws if it was never registered.
        _auth = IPlatformApplication.Current!.Services.GetRequiredService<IAuthService>();
        _currentChapterId = chapterId;
        _book = book;
        // TryParseColor returns null for a missing or malformed book color, so the default purple
        // is used instead of throwing.
        _bookColor = TryParseColor(book.Color) ?? Color.FromArgb("#3D0066");
    }

    // ── Cycle de vie ─────────────────────────────────────────────
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs each time the page becomes visible, so the chapter and its favorite and
        // note states are read again each time.
        await LoadChapterAsync();
    }

    // ── Chargement ────────────────────────────────────────────────
    private async Task LoadChapterAsync()
    {
        LoadingSpinner.IsVisible = true;
        LoadingSpinner.IsRunning = true;
        VerseListView.IsVisible = false;
        CompactView.IsVisible = false;

        // Both views stay hidden while syncing; on NotFound or NetworkError the method returns
        // after the alert, leaving the page without verses.
        var syncError = await _sync.EnsureVersesAsync(_currentChapterId);

        LoadingSpinner.IsRunning = false;
        LoadingSpinner.IsVisible = false;

        if (syncError == BibleSyncService.SyncError.NotFound)
        {
            await DisplayAlert("Non disponible",
                "Les versets de ce chapitre ne sont pas encore disponibles sur le serveur.", "OK");
            return;
        }
        if (syncError == BibleSyncService.SyncError.NetworkError)
        {
            await DisplayAlert("Erreur réseau",
                "Impossible de charger les versets. Vérifie ta connexion.", "OK");
            return;
        }

        // Any other sync result falls through here; a null chapter also leaves both views hidden.
        _chapter = await _bible.GetChapterWithVersesAsync(_currentChapterId);
        if (_chapter == null) return;

        // Fil d'ariane
        BookBreadcrumb.Text = _book.NameFr;
        ChapterBreadcrumb.Text = $"Chapitre {_chapter.Number}";
        PageTitle.Text = $"{_book.NameFr} — Chapitre {_chapter.Number}";

        // Bouton chapitre suivant
        var totalChapters = await _bible.GetTotalChaptersAsync(_book.Id);
        // Assumes chapters are numbered from 1 to the total: chapter 4 of 5 shows the button,
        // chapter 5 hides it.
        BtnNextChapter.IsVisible = _chapter.Number < totalChapters;

        // VM + état fav/notes
        _verseVMs = new();
        foreach (var verse in _chapter.Verses)
        {
            bool isFav = await _bible.IsFavoriteAsync(verse.Id);
            string? note = (await _bible.GetNoteAsync(verse.Id))?.Content;
            _verseVMs.Add(new VerseViewModel(verse, isFav, note));
        }

        // Draws whichever mode is current, so a reload keeps the reader's chosen mode.
        RenderMode();
    }

    // ── Rendu ─────────────────────────────────────────────────────
    private void RenderMode()
    {
        if (_compactMode) RenderCompact();
        else RenderVerseList();
    }

    private void RenderVerseList()
    {
        // Clearing first keeps a reload or mode switch from stacking a second set of cards.
        VerseListView.Children.Clear();
        VerseListView.IsVisible = true;
        CompactView.IsVisible = false;

        foreach (var vm in _verseVMs)
            VerseListView.Children.Add(BuildVerseCard(vm));
    }

    private View BuildVerseCard(VerseViewModel vm)
    {
        // Read once per card when it is built; with no signed-in user, annotation controls stay
        // hidden until the list is rebuilt.
        bool canAnnotate = _auth.CurrentUser?.CanAnnotate ?? false;

        // Numéro
        var numLabel = new Label
        {
            Text = vm.Number.ToString(),
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            TextColor = _bookColor,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0),
            WidthRequest = 18
        };

        // Texte
        var textLabel = new Label
        {
            Text = vm.Text,
            FontSize = 15,
            FontAttributes = FontAttributes.Italic,
            TextColor = _bookColor,
            LineHeight = 1.6
        };

        // Zone note (cachée si pas de note)
        var noteText = new Label
        {
            Text = vm.Note,
            FontSize = 13,
            TextColor = Color.FromArgb("#5A1A8A"),
            LineHeight = 1.4,
            HorizontalOptions = LayoutOptions.Fill
        };
        var noteIcon = new Label { Text = "✏️", FontSize = 16, VerticalOptions = LayoutOptions.Center };
        var deleteNoteIcon = new Label { Text = "🗑", FontSize = 16, VerticalOptions = LayoutOptions.Center };

        // Actions de la note ✏️ + 🗑
        var noteActions = new HorizontalStackLayout { Spacing = 8, IsVisible = canAnnotate, Children = { noteIcon, deleteNoteIcon } };

        // Text and its edit/delete actions share one row, the text wrapping in the width the
        // actions leave; the border around them is hidden whenever the verse has no note.
        var noteHeaderRow = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        noteHeaderRow.Add(noteText, 0);
        noteHeaderRow.Add(noteActions, 1);

        var noteBorder = new Border
        {
            IsVisible = vm.HasNote,
            BackgroundColor = Color.FromArgb("#F3EEFF"),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = Color.FromArgb("#D4B8FF"),
            StrokeThickness = 1,
            Padding = new Thickness(10, 7),
            Margin = new Thickness(0, 6, 0, 0),
            Content = noteHeaderRow
        };

        // Icônes de la barre d'actions
        var favIcon = ActionIcon("☆", true);
        // Tied to the same editor as the pencil icon inside the note, so both add, edit or clear
        // the note; like them, shown only to users who can annotate.
        var editNoteIcon = ActionIcon("☰", canAnnotate);
        var shareIcon = ActionIcon("⤴", true);

        // Ajouter note (seulement si l'utilisateur peut annoter)
        var addNoteIcon = ActionIcon("🏷", canAnnotate);

        // Icône ⭐
        UpdateFavIcon(favIcon, vm.IsFavorite);
        favIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                // The service returns the new state, and the view model and star are set from that
                // result rather than by flipping the old value.
                bool nowFav = await _bible.ToggleFavoriteAsync(vm.Id);
                vm.IsFavorite = nowFav;
                UpdateFavIcon(favIcon, nowFav);
            })
        });

        editNoteIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await EditNoteAsync())
        });

        noteIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await EditNoteAsync())
        });

        addNoteIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await EditNoteAsync())
        });

        deleteNoteIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                // DisplayAlert returns true only for the "Supprimer" button, so cancelling leaves
                // the note and its border untouched.
                bool confirm = await DisplayAlert("Supprimer la note", "Supprimer cette note ?", "Supprimer", "Annuler");
                if (!confirm) return;
                await _bible.DeleteNoteAsync(vm.Id);
                vm.Note = null;
                noteText.Text = null;
                noteBorder.IsVisible = false;
            })
        });

        // Partager
        shareIcon.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await ShareVerseAsync(vm))
        });

        var toolbar = new VerticalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Start,
            Children = { favIcon, editNoteIcon, shareIcon }
        };

        // The add-note icon is both created hidden and kept out of the toolbar for users who
        // cannot annotate.
        if (canAnnotate)
            toolbar.Children.Add(addNoteIcon);

        // Grille principale
        var mainGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(22)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(38))
            }
        };
        // Columns are 22 for the number, the remaining width for the text and 38 for the toolbar,
        // which fits the 32-wide icons.
        mainGrid.Add(numLabel, 0);
        mainGrid.Add(textLabel, 1);
        mainGrid.Add(toolbar, 2);

        // Carte finale
        var stack = new VerticalStackLayout { Children = { mainGrid, noteBorder } };

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Stroke = Color.FromArgb("#F0F0F0"),
            Padding = new Thickness(12, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Content = stack
        };

        // Éditeur de note
        async Task EditNoteAsync()
        {
            // Captures vm, noteText and noteBorder from the enclosing card, so each icon edits
            // only its own verse; the prompt caps input at 500 characters.
            var newText = await DisplayPromptAsync(
                $"Note — verset {vm.Number}",
                "Votre note :",
                "OK", "Cancel", maxLength: 500,
                keyboard: Keyboard.Text,
                initialValue: vm.Note ?? string.Empty);

            // A null result means the prompt was cancelled, and nothing changes.
            if (newText != null)
            {
                // Blank or whitespace-only text deletes the stored note instead of saving an empty
                // one.
                if (string.IsNullOrWhiteSpace(newText))
                {
                    await _bible.DeleteNoteAsync(vm.Id);
                    vm.Note = null;
                }
                else
                {
                    await _bible.SaveNoteAsync(vm.Id, newText);
                    vm.Note = newText;
                }
                noteText.Text = vm.Note;
                // HasNote is read after Note is set, so the border shows or hides to match the
                // outcome of this edit.
                noteBorder.IsVisible = vm.HasNote;
            }
        }
    }

    private static Border ActionIcon(string glyph, bool visible)
    {
        // The glyph Label is the Border's Content, which UpdateFavIcon depends on when it swaps
        // the star.
        return new Border
        {
            IsVisible = visible,
            BackgroundColor = Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = Color.FromArgb("#E8E8E8"),
            Padding = new Thickness(0),
            WidthRequest = 32,
            HeightRequest = 32,
            Content = new Label
            {
                Text = glyph,
                FontSize = 14,
                TextColor = Color.FromArgb("#999999"),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
    }

    private static void UpdateFavIcon(Border icon, bool isFav)
    {
        // Does nothing if the Content is not a Label.
        if (icon.Content is Label lbl)
        {
            lbl.Text = isFav ? "★" : "☆";
            lbl.TextColor = isFav ? Color.FromArgb("#C9A84C") : Color.FromArgb("#999999");
        }
    }

    private void RenderCompact()
    {
        VerseListView.IsVisible = false;
        CompactView.IsVisible = true;

        // Compact mode shows only number and text; favorites, notes and actions exist only on the
        // cards.
        CompactBookName.Text = _book.NameFr.ToUpper();
        // If the chapter is null the number is interpolated as empty, giving "Chapitre ".
        CompactChapterTitle.Text = $"Chapitre {_chapter?.Number}";

        var fmt = new FormattedString();
        // A space goes before every verse number but the first, so numbers and text read as one
        // continuous paragraph: "1 text 2 text".
        bool first = true;
        foreach (var vm in _verseVMs)
        {
            // Each verse adds three spans: number, separating space, text. For verses 1 and 2 this
            // yields "1", " ", text, " 2", " ", text.
            fmt.Spans.Add(new Span
            {
                Text = first ? vm.Number.ToString() : " " + vm.Number,
                FontSize = 9,
                FontAttributes = FontAttributes.Bold,
                TextColor = _bookColor,
                LineHeight = 1.35
            });
            fmt.Spans.Add(new Span { Text = " " });
            fmt.Spans.Add(new Span
            {
                Text = vm.Text,
                FontSize = 16,
                TextColor = Color.FromArgb("#1A1A1A"),
                LineHeight = 1.35
            });
            first = false;
        }
        CompactText.FormattedText = fmt;
    }

    // ── Actions ───────────────────────────────────────────────────
    private void OnToggleMode(object? sender, TappedEventArgs e)
    {
        _compactMode = !_compactMode;
        // The label names the mode a tap switches to: in compact mode it offers "Versets", in list
        // mode "Lecture".
        ModeLabelText.Text = _compactMode ? "Versets" : "Lecture";
        // Redraws from the view models already in memory without calling the service.
        RenderMode();
    }

    private async void OnNextChapterTapped(object? sender, TappedEventArgs e)
    {
        if (_chapter == null) return;
        var chapters = await _bible.GetChaptersAsync(_book.Id);
        // The next chapter is found by number + 1 in the book's list, not by id + 1, since chapter
        // ids need not be consecutive; if none matches, the page stays put.
        var next = chapters.FirstOrDefault(c => c.Number == _chapter.Number + 1);
        if (next == null) return;
        // Changing the id before loading makes later reloads from OnAppearing show the new chapter
        // too.
        _currentChapterId = next.Id;
        await LoadChapterAsync();
    }

    private async void OnBibleBreadcrumb(object? sender, TappedEventArgs e)
    {
        // Back past the book's chapters to the Bible's root, the list of books. Once popped, this page
        // has no navigation left, so a second PopAsync here would do nothing.
        await Navigation.PopToRootAsync();
    }

    private async void OnBookBreadcrumb(object? sender, TappedEventArgs e)
    {
        // Pops one level, back to the page beneath this one on the stack.
        await Navigation.PopAsync();
    }

    private async Task ShareVerseAsync(VerseViewModel vm)
    {
        // Builds a reference in "book chapter,verse" form, for example "Jean 3,16" for verse 16 of
        // chapter 3.
        string reference = $"{_book.NameFr} {_chapter?.Number},{vm.Number}";
        var modal = new VerseShareModal(vm.Text, reference, _bookColor);
        await Navigation.PushModalAsync(modal);
    }

    // ── Helper ────────────────────────────────────────────────────
    private static Color? TryParseColor(string? hex)
    {
        if (string.IsNullOrEmpty(hex)) return null;
        // Color.FromArgb throws on strings it cannot parse, and any such exception becomes null
        // for the caller's fallback.
        try { return Color.FromArgb(hex); }
        catch { return null; }
    }
}
