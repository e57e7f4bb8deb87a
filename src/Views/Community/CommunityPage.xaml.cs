/*
 * Loads events, prayer chains and this month's saints on every appearance and on pull-to-refresh,
 * one call per list, in that order. Creating a prayer chain needs a signed-in user and a non-empty
 * intention. The start time is the picked date plus the picked time, and the duration is the
 * number at the front of the picker's text. After a successful create, the form resets and only
 * the prayer list is reloaded.
 */
using MelviNex.Models.Community;
using MelviNex.Services;

namespace MelviNex.Views.Community;

using Shell = Microsoft.Maui.Controls.Shell;

/// <summary>
/// The events tab: events, prayer chains and the saints of the month, always fetched anew.
/// </summary>
public partial class CommunityPage : ContentPage
{
    private readonly ICommunityService _community;
    private readonly IAuthService _auth;

    public CommunityPage(ICommunityService community, IAuthService auth)
    {
        InitializeComponent();
        _community = community;
        _auth = auth;
        ResetPrayerForm();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        EventsList.ItemsSource = await _community.GetEventsAsync();
        BindableLayout.SetItemsSource(PrayersList, await _community.GetPrayerChainsAsync());
        BindableLayout.SetItemsSource(SaintsList, await _community.GetSaintsAsync(DateTime.Now.Month));
    }

    private async void OnRefreshing(object sender, EventArgs e)
    {
        await LoadAsync();
        // The refresh spinner stops only after all three lists have arrived.
        Refresher.IsRefreshing = false;
    }

    private async void OnEventSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not EventDto ev) return;
        EventsList.SelectedItem = null;
        await Navigation.PushAsync(new EventDetailPage(_community, ev));
    }

    private async void OnCreatePrayerClicked(object sender, EventArgs e)
    {
        if (_auth.CurrentUser is null)
        {
            await DisplayAlert("Connexion requise", "Connecte-toi pour créer une chaîne de prière.", "OK");
            return;
        }
        var intention = IntentionEntry.Text?.Trim();
        if (string.IsNullOrEmpty(intention))
        {
            await DisplayAlert("Chaîne de prière", "Écris ton intention de prière.", "OK");
            return;
        }

        // Example: a picked day with time 14:00 gives that day at 14:00. An unset time adds
        // nothing, and an unset date falls back to DateTime's default.
        var scheduledAt = PrayerDate.Date.GetValueOrDefault().Date + PrayerTime.Time.GetValueOrDefault();
        // Takes the text before the first space, so an item such as "30 min" gives 30. The cast or
        // int.Parse throws if no string item is selected or it does not start with a whole number.
        var duration = int.Parse(((string)DurationPicker.SelectedItem).Split(' ')[0]);
        if (!await _community.CreatePrayerChainAsync(intention, scheduledAt, duration))
        {
            await DisplayAlert("Erreur", "Impossible de créer la chaîne de prière.", "OK");
            return;
        }

        ResetPrayerForm();
        BindableLayout.SetItemsSource(PrayersList, await _community.GetPrayerChainsAsync());
    }

    /// <summary>
    /// A new chain starts in an hour and lasts 30 minutes unless the user picks otherwise.
    /// </summary>
    private void ResetPrayerForm()
    {
        // Example: at 14:25 the form shows today at 15:00. At 23:40 it shows tomorrow at 00:00,
        // because start.Date moves forward as well.
        var start = DateTime.Now.AddHours(1);
        IntentionEntry.Text = string.Empty;
        PrayerDate.Date = start.Date;
        PrayerTime.Time = new TimeSpan(start.Hour, 0, 0);
        DurationPicker.SelectedIndex = 1;
    }

    private void OnMenuTapped(object sender, TappedEventArgs e) => Shell.Current.FlyoutIsPresented = true;
}
