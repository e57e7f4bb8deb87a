/*
 * Shows one event's details and posts, and lets the user join it or post a message or photo to it.
 * OnAppearing fills the header and join button from the event object given at construction, then
 * loads the posts from the community service. Joining changes that same object and the header in
 * place. After each post is sent, the whole post list is reloaded.
 */
using MelviNex.Models.Community;
using MelviNex.Services;

namespace MelviNex.Views.Community;

public partial class EventDetailPage : ContentPage
{
    private readonly ICommunityService _community;
    private readonly EventDto _event;

    public EventDetailPage(ICommunityService community, EventDto ev)
    {
        InitializeComponent();
        _community = community;
        _event = ev;
    }

    /// <summary>
    /// Runs on every return to the page, so header and posts are rebuilt each time; the button
    /// state comes from the EventDto passed in, which a join made on this page updates.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Title = _event.Title;
        EventTitle.Text = _event.Title;
        EventMeta.Text = $"{_event.TypeLabel} · {_event.ParticipantCount} participant(s)";
        EventDate.Text = _event.DateLabel;

        JoinButton.Text = _event.IsParticipant ? "✓ Je participe" : "Participer";
        JoinButton.BackgroundColor = Color.FromArgb(_event.IsParticipant ? "#888888" : "#3D0066");

        await LoadPostsAsync();
    }

    private async Task LoadPostsAsync()
    {
        var posts = await _community.GetEventPostsAsync(_event.Id);
        // The list source is replaced wholesale rather than merged, so refresh and posting both
        // show the service's current list.
        PostsList.ItemsSource = posts;
    }

    private async void OnRefreshPosts(object? sender, EventArgs e)
    {
        await LoadPostsAsync();
        // The pull-to-refresh spinner stays on until it is cleared here, after the load finishes.
        PostsRefresh.IsRefreshing = false;
    }

    private async void OnJoinClicked(object? sender, EventArgs e)
    {
        var ok = await _community.JoinEventAsync(_event.Id);
        if (ok)
        {
            // Joining twice keeps one participation, so the count grows only on the first join.
            if (!_event.IsParticipant) _event.ParticipantCount++;
            _event.IsParticipant = true;
            EventMeta.Text = $"{_event.TypeLabel} · {_event.ParticipantCount} participant(s)";
            JoinButton.Text = "✓ Je participe";
            JoinButton.BackgroundColor = Color.FromArgb("#888888");
        }
        else
        {
            // On failure the event object and button are left unchanged, so the user can simply
            // tap again.
            await DisplayAlert("Erreur", "Impossible de rejoindre l'événement.", "OK");
        }
    }

    private async void OnPostClicked(object? sender, EventArgs e)
    {
        var choice = await DisplayActionSheet("Partager", "Annuler", null,
            "Écrire un message", "Envoyer une photo");

        // Options are matched by their exact button text, so renaming one in the action sheet
        // needs the same change here. Cancel or dismissal matches neither branch and does nothing.
        if (choice == "Écrire un message")
        {
            var content = await DisplayPromptAsync("Partager", "Votre message :", maxLength: 500);
            // A cancelled prompt gives null, and that or blank text stops here without posting.
            if (string.IsNullOrWhiteSpace(content)) return;
            await _community.PostToEventAsync(_event.Id, content, null);
            await LoadPostsAsync();
        }
        else if (choice == "Envoyer une photo")
        {
            var photo = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Choisir une photo",
                FileTypes = FilePickerFileType.Images
            });
            if (photo is null) return;

            var caption = await DisplayPromptAsync("Légende", "Ajouter une légende (optionnel) :");

            // A cancelled caption prompt gives null, which is sent as an empty string so the photo
            // is still posted.
            await _community.PostToEventAsync(_event.Id, caption ?? string.Empty, photo.FullPath);
            await LoadPostsAsync();
        }
    }
}
