/*
 * Shows the Bible's books grouped by testament and opens a book's chapters. On every appearance it
 * first asks IBibleService whether anything is stored. If nothing is, BibleSyncService downloads
 * the data while its progress text fills the status label. The books are then read back and
 * grouped, even after a failed download. Selecting a book pushes a ChaptersPage that shares both
 * services.
 */
using MelviNex.Models.Bible;
using MelviNex.Services;

namespace MelviNex.Views.Bible;

/// <summary>
/// The Bible tab. Built by the shell's XAML template, so it takes its services from the app.
/// </summary>
public partial class BooksPage : ContentPage
{
    private readonly IBibleService _bible;
    private readonly BibleSyncService _sync;

    public BooksPage()
    {
        InitializeComponent();
        // GetRequiredService throws if either service is not registered.
        var services = IPlatformApplication.Current!.Services;
        _bible = services.GetRequiredService<IBibleService>();
        _sync = services.GetRequiredService<BibleSyncService>();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The book list is downloaded once; chapters and verses follow when first opened.
        if (!await _bible.HasDataAsync())
            await DownloadBooksAsync();
        await LoadBooksAsync();
    }

    private async Task DownloadBooksAsync()
    {
        LoadingSpinner.IsVisible = true;
        LoadingSpinner.IsRunning = true;
        StatusLabel.IsVisible = true;

        // Progress<string> posts each report back to the UI thread it was created on, so the label
        // can be set from the callback.
        var ok = await _sync.SyncAsync(new Progress<string>(text => StatusLabel.Text = text));

        LoadingSpinner.IsRunning = false;
        LoadingSpinner.IsVisible = false;
        StatusLabel.IsVisible = false;

        if (!ok)
            await DisplayAlert("Erreur réseau",
                "Impossible de télécharger la liste des livres. Vérifie ta connexion.", "OK");
    }

    private async Task LoadBooksAsync()
    {
        var books = await _bible.GetBooksAsync();
        // Groups are ordered by the testament's enum value; Ancien gets the heading ANCIEN
        // TESTAMENT and every other value NOUVEAU TESTAMENT.
        BooksCollection.ItemsSource = books
            .GroupBy(b => b.Testament)
            .OrderBy(g => g.Key)
            .Select(g => new BookGroup(g.Key == BibleTestament.Ancien ? "ANCIEN TESTAMENT" : "NOUVEAU TESTAMENT", g))
            .ToList();
    }

    private async void OnBookSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not BibleBook book) return;
        // Clearing the selection lets the same book be tapped again. The SelectionChanged this
        // raises carries no book and returns at the first check.
        BooksCollection.SelectedItem = null;
        await Navigation.PushAsync(new ChaptersPage(_bible, _sync, book));
    }
}

/// <summary>
/// A list of books with a Name, the shape a grouped CollectionView binds to.
/// </summary>
public class BookGroup(string name, IEnumerable<BibleBook> books) : List<BibleBook>(books)
{
    public string Name { get; } = name;
}
