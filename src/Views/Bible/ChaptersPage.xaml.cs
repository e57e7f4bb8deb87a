/*
 * Shows one Bible book's header and its chapter list, fetching the chapters from the server when
 * local storage has none. Each time the page appears, the header is filled from the book and its
 * color. Chapters are then read from the bible service, and if none exist the sync service fetches
 * them and the list is read again. Selecting a chapter opens a verse reader that gets the same
 * services and book.
 */
using Microsoft.Maui.Graphics;
using MelviNex.Models.Bible;
using MelviNex.Services;

namespace MelviNex.Views.Bible
{
    public partial class ChaptersPage : ContentPage
    {
        private readonly IBibleService _bible;
        private readonly BibleSyncService _sync;
        private readonly BibleBook _book;
        private Color _bookColor;

        public ChaptersPage(IBibleService bible, BibleSyncService sync, BibleBook book)
        {
            InitializeComponent();
            _bible = bible;
            _sync  = sync;
            _book  = book;
            // A missing or unparseable book color falls back to a fixed default, so the badges and
            // the cover fill always get a color.
            _bookColor = TryParseColor(book.Color) ?? Color.FromArgb("#3D0066");
        }

        /// <summary>
        /// This runs on every appearance, including on return from the verse reader, so the header
        /// and chapters are re-applied each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            ApplyBookHeader();
            await LoadChaptersAsync();
        }

        // ── Book header ───────────────────────────────────────────────────

        private void ApplyBookHeader()
        {
            BookTitle.Text       = _book.NameFr;
            AbbrevLabel.Text     = _book.Abbreviation;
            TestamentLabel.Text  = _book.Testament == BibleTestament.Ancien ? "Ancien Testament" : "Nouveau Testament";
            TestamentBadge.BackgroundColor = _bookColor;
            AbbrevBadge.BackgroundColor    = _bookColor;
            ChapterCountBadge.BackgroundColor = _bookColor;

            // Only one of the cover image and the plain color fill is visible at a time.
            if (!string.IsNullOrEmpty(_book.CoverUrl))
            {
                CoverImage.Source      = ImageSource.FromUri(new Uri(_book.CoverUrl));
                CoverImage.IsVisible   = true;
                CoverColorFill.IsVisible = false;
            }
            else
            {
                CoverColorFill.Color    = _bookColor;
                CoverColorFill.IsVisible = true;
                CoverImage.IsVisible    = false;
            }
        }

        // ── Load chapters ─────────────────────────────────────────────────

        private async Task LoadChaptersAsync()
        {
            var chapters = await _bible.GetChaptersAsync(_book.Id);

            if (chapters.Count == 0)
            {
                // Lazy fetch from API
                LoadingSpinner.IsVisible = true;
                LoadingSpinner.IsRunning = true;

                // The spinner is hidden before any alert. On NotFound or NetworkError the method
                // returns and leaves the count label and list unchanged; any other result re-reads
                // the chapters.
                var err = await _sync.EnsureChaptersAsync(_book.Id);

                LoadingSpinner.IsRunning = false;
                LoadingSpinner.IsVisible = false;

                if (err == BibleSyncService.SyncError.NotFound)
                {
                    await DisplayAlert("Non disponible",
                        "Les chapitres de ce livre ne sont pas encore disponibles sur le serveur.", "OK");
                    return;
                }

                if (err == BibleSyncService.SyncError.NetworkError)
                {
                    await DisplayAlert("Erreur réseau",
                        "Impossible de charger les chapitres. Vérifie ta connexion.", "OK");
                    return;
                }

                chapters = await _bible.GetChaptersAsync(_book.Id);
            }

            // For example, 50 gives "50 chapitres", while 1 and 0 give "chapitre" without the s.
            ChapterCountLabel.Text = $"{chapters.Count} chapitre{(chapters.Count > 1 ? "s" : "")}";
            ChaptersCollection.ItemsSource = chapters.Select(c => new ChapterItemVm(c, _bookColor)).ToList();
        }

        // ── Navigation ────────────────────────────────────────────────────

        private async void OnChapterSelected(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.FirstOrDefault() is not ChapterItemVm vm) return;
            // Clearing the selection lets the same chapter be picked again; the resulting
            // empty-selection event is ignored by the check above.
            ChaptersCollection.SelectedItem = null;
            await Navigation.PushAsync(new VerseReaderPage(_bible, _sync, vm.Chapter.Id, _book));
        }

        private async void OnBackTapped(object sender, TappedEventArgs e)
            => await Navigation.PopAsync();

        // ── Helpers ───────────────────────────────────────────────────────

        private static Color? TryParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            // Any exception from parsing yields null, so the constructor's default applies.
            try { return Color.FromArgb(hex); }
            catch { return null; }
        }
    }
}
