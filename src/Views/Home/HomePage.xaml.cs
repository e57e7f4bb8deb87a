/*
 * Fills the home screen with a verse of the day and a liturgical season label, and sends taps to
 * other pages. Each time the page appears or is pulled to refresh, LoadAsync stamps today's date
 * and asks the home service for data. If it gets data, it applies it. Otherwise it shows a verse
 * picked from the Bible favorites, or a fixed verse, next to a fixed ordinary-time label. Sharing
 * reads back whatever the verse labels currently hold.
 */
using MelviNex.Services;
using MelviNex.Views.Bible;

namespace MelviNex.Views.Home;

using Shell = Microsoft.Maui.Controls.Shell;

public partial class HomePage : ContentPage
{
    private readonly IHomeService _home;
    private readonly IAuthService _auth;
    private readonly IBibleService _bible;
    private readonly ICommunityService _community;

    public HomePage(IHomeService home, IAuthService auth, IBibleService bible, ICommunityService community)
    {
        InitializeComponent();
        _home = home;
        _auth = auth;
        _bible = bible;
        _community = community;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs on every appearance, so the page reloads each time it is shown again.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        VerseDate.Text = $"· {DateTime.Now:dddd d MMM yyyy}";

        // ── Données API (priorité) ────────────────────────────────────────────
        var data = await _home.GetHomeDataAsync();
        // The early return means the offline path runs only on a null result; sections missing
        // from the data leave the labels as they were.
        if (data is not null)
        {
            ApplyHomeData(data);
            return;
        }

        // ── Fallback hors-ligne : verset du jour parmi les favoris ────────────
        await LoadOfflineFallbackAsync();
    }

    private void ApplyHomeData(Models.Home.HomeData data)
    {
        if (data.VerseOfDay is not null)
        {
            VerseText.Text = $"« {data.VerseOfDay.Text} »";
            VerseReference.Text = $"— {data.VerseOfDay.Reference}";
        }
        if (data.Liturgical is not null)
        {
            LiturgicalLabel.Text = data.Liturgical.Semaine;
            // For example, "violet" shows as "Violet liturgique" in purple; the color match is
            // exact and lowercase, so "Violet" falls back to green.
            LiturgicalColorLabel.Text = $"{CapitalizeFirst(data.Liturgical.Couleur)} liturgique";
            LiturgicalColorLabel.TextColor = LiturgicalColor(data.Liturgical.Couleur);
        }
    }

    private async Task LoadOfflineFallbackAsync()
    {
        try
        {
            var favs = await _bible.GetFavoritesAsync();
            if (favs.Count > 0)
            {
                // The day of the year modulo the count rotates through the favorites daily, e.g. 5
                // favorites on day 32 gives index 2.
                var pick = favs[DateTime.UtcNow.DayOfYear % favs.Count];
                VerseText.Text = $"« {pick.Text} »";
                // Null-conditional access leaves blank gaps in the reference when the chapter or
                // book is missing.
                VerseReference.Text = $"— {pick.Chapter?.Book?.NameFr} {pick.Chapter?.Number},{pick.Number}";
            }
            else
            {
                VerseText.Text = "« Écoute, Israël : le Seigneur notre Dieu est l'unique Seigneur. »";
                VerseReference.Text = "— Deutéronome 6,4";
            }
        }
        catch
        {
            // Any failure while reading favorites shows the same fixed verse as an empty list.
            VerseText.Text = "« Écoute, Israël : le Seigneur notre Dieu est l'unique Seigneur. »";
            VerseReference.Text = "— Deutéronome 6,4";
        }

        // Calendrier liturgique simplifié (sans API)
        LiturgicalLabel.Text = "Temps Ordinaire";
        // Set whichever verse source was used, since this path has no liturgical data.
        LiturgicalColorLabel.Text = "Vert liturgique";
        LiturgicalColorLabel.TextColor = Color.FromArgb("#4CAF50");
    }

    // ── Rafraîchissement et navigation ─────────────────────────────────────

    private async void OnRefreshing(object sender, EventArgs e)
    {
        await LoadAsync();
        // The spinner is cleared only after the reload finishes.
        Refresher.IsRefreshing = false;
    }

    private async void OnBibleTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("//BooksPage");
    }

    private async void OnEventsTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("//CommunityPage");
    }

    private async void OnThemesTapped(object sender, TappedEventArgs e)
    {
        // Without the leading "//", this route is relative and pushes onto the current stack,
        // unlike the absolute routes beside it.
        await Shell.Current.GoToAsync("ThemesPage");
    }

    private async void OnChatTapped(object sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatPage");
    }

    private async void OnShareVerseTapped(object sender, TappedEventArgs e)
    {
        // The labels carry the verse and its reference in their « » and — decorations; until a
        // verse is shown, there is nothing to share.
        if (VerseReference.Text is null) return;
        // Trimming strips the decorations added at load, e.g. "— Deutéronome 6,4" becomes
        // "Deutéronome 6,4".
        await Navigation.PushModalAsync(new VerseShareModal(
            VerseText.Text.Trim('«', '»', ' '), VerseReference.Text.TrimStart('—', ' '), Color.FromArgb("#3D0066")));
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    private static string CapitalizeFirst(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];

    private static Color LiturgicalColor(string couleur) => couleur switch
    {
        "blanc"  => Colors.White,
        "rouge"  => Color.FromArgb("#EF5350"),
        "violet" => Color.FromArgb("#AB47BC"),
        "rose"   => Color.FromArgb("#EC407A"),
        "noir"   => Color.FromArgb("#BDBDBD"),
        _        => Color.FromArgb("#4CAF50"),
    };
}
