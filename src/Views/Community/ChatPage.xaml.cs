/*
 * Keeps the session in Preferences: chat_session_id holds the Guid as text and chat_name holds the
 * chosen name. Starting a chat calls StartChatAsync, saves both keys and then pushes
 * ChatConversationPage. Resuming rereads Preferences at tap time instead of trusting what the
 * panel showed. The last-message labels come from chat_last_msg and chat_last_time, which this
 * page only reads.
 */
using MelviNex.Services;

namespace MelviNex.Views.Community;

using Shell = Microsoft.Maui.Controls.Shell;

/// <summary>
/// Starts an anonymous conversation, or shows the one stored on this device and reopens it.
/// </summary>
public partial class ChatPage : ContentPage
{
    private readonly ICommunityService _community;
    private readonly IAuthService _auth;

    public ChatPage(ICommunityService community, IAuthService auth)
    {
        InitializeComponent();
        _community = community;
        _auth = auth;
    }

    /// <summary>
    /// Read on every appearance, so a session deleted in the conversation is gone on return.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        var session = StoredSession();
        StartPanel.IsVisible = session is null;
        SessionPanel.IsVisible = session is not null;

        if (session is null)
        {
            // The start form is prefilled with the signed-in user's name, or left empty when
            // signed out.
            NameEntry.Text = _auth.CurrentUser?.DisplayName ?? string.Empty;
            return;
        }
        SessionName.Text = session.Name;
        LastMessageLabel.Text = Preferences.Default.Get("chat_last_msg", "Aucun message pour l'instant");
        LastTimeLabel.Text = Preferences.Default.Get("chat_last_time", string.Empty);
    }

    /// <summary>
    /// A missing or malformed id makes TryParse fail, so no session is shown; a missing name falls
    /// back to Anonyme.
    /// </summary>
    private static ChatSessionVm? StoredSession() =>
        Guid.TryParse(Preferences.Default.Get<string?>("chat_session_id", null), out var id)
            ? new ChatSessionVm { SessionId = id, Name = Preferences.Default.Get("chat_name", "Anonyme") }
            : null;

    private async void OnStartClicked(object sender, EventArgs e)
    {
        var name = NameEntry.Text?.Trim();
        // A blank entry becomes Anonyme before the call, so that same name is both sent and
        // stored.
        if (string.IsNullOrEmpty(name)) name = "Anonyme";

        StartButton.IsEnabled = false;
        var sessionId = await _community.StartChatAsync(name);
        StartButton.IsEnabled = true;

        // Guid.Empty means the start failed; nothing is stored then.
        if (sessionId == Guid.Empty)
        {
            await DisplayAlert("Erreur", "Impossible de démarrer la conversation. Vérifie ta connexion.", "OK");
            return;
        }

        // Stored under the keys that the conversation page reads and removes.
        Preferences.Default.Set("chat_session_id", sessionId.ToString());
        Preferences.Default.Set("chat_name", name);
        await Navigation.PushAsync(new ChatConversationPage(_community, new ChatSessionVm { SessionId = sessionId, Name = name }));
    }

    private async void OnResumeTapped(object sender, TappedEventArgs e)
    {
        if (StoredSession() is { } session)
            await Navigation.PushAsync(new ChatConversationPage(_community, session));
    }

    private void OnMenuTapped(object sender, TappedEventArgs e) => Shell.Current.FlyoutIsPresented = true;
}

/// <summary>
/// What a conversation page opens: the session's Guid and its displayed name.
/// </summary>
public class ChatSessionVm
{
    public string Name { get; set; } = string.Empty;
    public Guid SessionId { get; set; }
}
