/*
 * Shows either a signed-out panel with login and register links or the signed-in profile. For a
 * signed-in user it fills the name, e-mail and avatar, the last Bible sync time, and the favourite
 * and note counts, then applies whatever GetProfileAsync returns. Renaming, avatar upload and a
 * manual Bible sync each change the screen only on success and show an alert otherwise.
 */
using System.Globalization;
using MelviNex.Models.Auth;
using MelviNex.Services;

namespace MelviNex.Views.Profile;

using Shell = Microsoft.Maui.Controls.Shell;

public partial class ProfilePage : ContentPage
{
    private readonly IAuthService _auth;
    private readonly IProfileService _profile;
    private readonly IBibleService _bible;
    private readonly BibleSyncService _sync;

    public ProfilePage(IAuthService auth, IProfileService profile, IBibleService bible, BibleSyncService sync)
    {
        InitializeComponent();
        _auth = auth;
        _profile = profile;
        _bible = bible;
        _sync = sync;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        bool signedIn = _auth.CurrentUser is not null;
        SignedOutPanel.IsVisible = !signedIn;
        SignedInPanel.IsVisible = signedIn;
        if (!signedIn) return;

        // The stored user shows at once; the server's profile replaces it when it arrives.
        ApplyUser(_auth.CurrentUser!);
        ShowSyncDate();
        var favorites = (await _bible.GetFavoritesAsync()).Count;
        var notes = (await _bible.GetAllNotesAsync()).Count;
        // Example: 0 or 1 gives the singular "favori", 2 gives "favoris"; the notes label follows
        // the same rule.
        FavoritesCountLabel.Text = $"♡ {favorites} favori{(favorites > 1 ? "s" : "")}";
        NotesCountLabel.Text = $"📝 {notes} note{(notes > 1 ? "s" : "")}";

        var user = await _profile.GetProfileAsync();
        if (user is not null) ApplyUser(user);
    }

    /// <summary>
    /// Used for both the stored and the fetched user, so each call overwrites the name, e-mail and
    /// avatar together.
    /// </summary>
    private void ApplyUser(UserInfo user)
    {
        DisplayNameLabel.Text = user.DisplayName;
        EmailLabel.Text = user.Email;
        ApplyAvatar(user.AvatarUrl);
    }

    private void ApplyAvatar(string? url)
    {
        AvatarImage.IsVisible = !string.IsNullOrEmpty(url);
        // An empty or null URL only hides the image and leaves the previous Source set.
        if (AvatarImage.IsVisible) AvatarImage.Source = ImageSource.FromUri(new Uri(url!));
    }

    private void ShowSyncDate()
    {
        // The stored text is parsed with the invariant culture, keeping its kind, so a UTC value
        // is shown in local time as dd/MM/yyyy HH:mm. A missing or unparsable value gives "Jamais
        // synchronisée".
        var stored = Preferences.Default.Get<string?>("BibleSyncDate", null);
        SyncDateLabel.Text = DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? $"Dernière synchronisation : {date.ToLocalTime():dd/MM/yyyy HH:mm}"
            : "Jamais synchronisée";
    }

    private async void OnLoginClicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("LoginPage");

    private async void OnRegisterClicked(object sender, EventArgs e) => await Shell.Current.GoToAsync("RegisterPage");

    private async void OnEditNameClicked(object sender, EventArgs e)
    {
        // The prompt starts from the name on screen and caps input at 50 characters. Cancel
        // returns null, which, like a blank entry, changes nothing.
        var name = await DisplayPromptAsync("Mon nom", "Nom affiché :", "OK", "Annuler",
            maxLength: 50, initialValue: DisplayNameLabel.Text);
        if (string.IsNullOrWhiteSpace(name)) return;

        // A failure keeps the name shown until now.
        var user = await _profile.UpdateDisplayNameAsync(name.Trim());
        if (user is null)
        {
            await DisplayAlert("Erreur", "Impossible de modifier ton nom.", "OK");
            return;
        }
        ApplyUser(user);
    }

    private async void OnChangeAvatarClicked(object sender, EventArgs e)
    {
        var photo = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Choisir une photo",
            FileTypes = FilePickerFileType.Images
        });
        // FilePicker returns null when the user cancels, which ends the handler without a message.
        if (photo is null) return;

        var url = await _profile.UploadAvatarAsync(photo.FullPath);
        if (url is null)
        {
            await DisplayAlert("Erreur", "Impossible d'envoyer ta photo.", "OK");
            return;
        }
        ApplyAvatar(url);
    }

    /// <summary>
    /// Runs the same sync as the Bible tab. On success ShowSyncDate rereads BibleSyncDate; on
    /// failure the old label stays.
    /// </summary>
    private async void OnSyncClicked(object sender, EventArgs e)
    {
        SyncButton.IsEnabled = false;
        SyncSpinner.IsVisible = SyncSpinner.IsRunning = true;
        SyncStatusLabel.IsVisible = true;

        var ok = await _sync.SyncAsync(new Progress<string>(text => SyncStatusLabel.Text = text));

        SyncSpinner.IsVisible = SyncSpinner.IsRunning = false;
        SyncStatusLabel.IsVisible = false;
        SyncButton.IsEnabled = true;

        if (!ok)
        {
            await DisplayAlert("Erreur réseau", "Impossible de synchroniser la Bible. Vérifie ta connexion.", "OK");
            return;
        }
        ShowSyncDate();
    }
}
