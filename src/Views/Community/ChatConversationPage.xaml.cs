/*
 * Shows one chat session's messages as bubbles and refreshes them every five seconds while the
 * page is visible. OnAppearing does the first load with a scroll to the bottom, then starts a
 * background loop that runs each refresh on the main thread. OnDisappearing and session deletion
 * cancel that loop. RefreshAsync rebuilds the list only when the message count changes, and
 * sending adds an optimistic bubble and raises that count to match. The latest message text and
 * time are copied to Preferences.
 */
using MelviNex.Models.Community;
using MelviNex.Services;

namespace MelviNex.Views.Community;

public partial class ChatConversationPage : ContentPage
{
    private readonly ICommunityService _community;
    private readonly ChatSessionVm     _session;
    /// <summary>
    /// Non-null only while a polling loop exists: StartPolling creates it, StopPolling cancels,
    /// disposes and clears it, and OnAppearing checks it so it never starts a second loop.
    /// </summary>
    private CancellationTokenSource?   _pollCts;
    private int _lastMessageCount = -1;   // pour détecter de nouveaux messages ; -1 : rien d'affiché encore
    /// <summary>
    /// Lets OnAppearing see, after its awaited first load, whether the page was left in the
    /// meantime.
    /// </summary>
    private bool _isShown;

    public ChatConversationPage(ICommunityService community, ChatSessionVm session)
    {
        InitializeComponent();
        _community = community;
        _session   = session;
        SessionTitle.Text = session.Name;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isShown = true;
        // The first load completes and scrolls down before polling starts, so a poll never runs
        // ahead of the initial render; a page left meanwhile, or already polling, starts no loop.
        await RefreshAsync(scrollToBottom: true);
        if (_isShown && _pollCts is null) StartPolling();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isShown = false;
        StopPolling();
    }

    // ── Polling : vérifie les nouveaux messages toutes les 5s ─────
    private void StartPolling()
    {
        _pollCts = new CancellationTokenSource();
        // The token is captured here so the loop keeps a reference after StopPolling sets _pollCts
        // to null.
        var token = _pollCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // ContinueWith absorbs the cancellation of the delay, so stopping ends the loop
                // through the check below instead of an exception.
                await Task.Delay(5000, token).ContinueWith(_ => { });
                if (token.IsCancellationRequested) break;
                // Refreshes touch UI controls, so they run on the main thread. Awaiting the
                // refresh means the next five-second wait starts only after the previous refresh
                // has finished.
                await MainThread.InvokeOnMainThreadAsync(async () => await RefreshAsync(false));
            }
        }, token);
    }

    private void StopPolling()
    {
        // Cancel comes before Dispose so the running loop sees the cancelled token.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    // ── Chargement et rendu des messages ─────────────────────────
    private async Task RefreshAsync(bool scrollToBottom)
    {
        var messages = await _community.GetChatMessagesAsync(_session.SessionId);

        // Ne re-render que si le nombre de messages a changé
        if (messages.Count == _lastMessageCount) return;

        // Starting from -1, a first load of 3 messages gives isNew true and scrolls. A drop from 5
        // to 4 re-renders without scrolling unless scrollToBottom is set. An edit that keeps the
        // count the same is never shown.
        bool isNew = messages.Count > _lastMessageCount;
        _lastMessageCount = messages.Count;

        // Rebuilds every bubble from scratch rather than appending only the new ones.
        RenderMessages(messages);

        if (messages.Count > 0)
        {
            var last = messages[^1];
            // These keys mirror the last message for use outside this page. OnSendTapped also sets
            // them, and OnDeleteSessionTapped removes them.
            Preferences.Default.Set("chat_last_msg",  last.Content);
            Preferences.Default.Set("chat_last_time", last.Time);
        }

        if (scrollToBottom || isNew)
            await ScrollToBottomAsync();
    }

    private void RenderMessages(List<ChatMessageDto> messages)
    {
        MessagesStack.Children.Clear();

        if (messages.Count == 0)
        {
            MessagesStack.Children.Add(new VerticalStackLayout
            {
                VerticalOptions   = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing           = 12,
                Padding           = new Thickness(32, 40),
                Children =
                {
                    new Label { Text = "🙏", FontSize = 48, HorizontalTextAlignment = TextAlignment.Center },
                    new Label
                    {
                        Text                   = "Envoyez votre premier message.\nUn administrateur vous répondra bientôt.",
                        FontSize               = 14,
                        TextColor              = Color.FromArgb("#888"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        LineHeight             = 1.5,
                    },
                }
            });
            return;
        }

        foreach (var msg in messages)
            MessagesStack.Children.Add(BuildBubble(msg));
    }

    private static View BuildBubble(ChatMessageDto msg)
    {
        // Any non-admin message counts as the user's own. It is aligned right with a dark fill,
        // and the sender name is shown only for admin messages.
        bool isMine = !msg.IsAdmin;

        var stack = new VerticalStackLayout { Spacing = 3 };

        if (msg.IsAdmin)
            stack.Children.Add(new Label
            {
                Text      = msg.SenderName,
                FontSize  = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#7B5EA7"),
            });

        stack.Children.Add(new Label
        {
            Text      = msg.Content,
            FontSize  = 15,
            TextColor = isMine ? Colors.White : Color.FromArgb("#1A1A1A"),
            LineHeight = 1.4,
        });

        stack.Children.Add(new Label
        {
            Text      = msg.Time,
            FontSize  = 10,
            TextColor = isMine ? Color.FromArgb("#CCBBFF") : Color.FromArgb("#AAAAAA"),
            HorizontalTextAlignment = TextAlignment.End,
        });

        return new Border
        {
            BackgroundColor = isMine ? Color.FromArgb("#3D0066") : Colors.White,
            StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = isMine
                    ? new CornerRadius(18, 18, 4, 18)
                    : new CornerRadius(4, 18, 18, 18),
            },
            Stroke          = isMine ? Colors.Transparent : Color.FromArgb("#E0E0E0"),
            StrokeThickness = isMine ? 0 : 1,
            Padding         = new Thickness(14, 10),
            MaximumWidthRequest = 290,
            HorizontalOptions   = isMine ? LayoutOptions.End : LayoutOptions.Start,
            Content             = stack,
        };
    }

    // ── Envoyer un message ────────────────────────────────────────
    private async void OnSendTapped(object sender, TappedEventArgs e)
    {
        var text = MessageInput.Text?.Trim();
        // Null, empty and whitespace-only input are all ignored.
        if (string.IsNullOrEmpty(text)) return;

        MessageInput.Text = string.Empty;

        // "Anonyme" is used when no chat name has been saved.
        var senderName = Preferences.Default.Get("chat_name", "Anonyme");

        // Affichage optimiste immédiat
        var optimistic = new ChatMessageDto
        {
            SenderName = senderName,
            IsAdmin    = false,
            Content    = text,
            TimeRaw    = DateTime.Now.ToString("HH:mm"),
        };
        // The first message replaces the empty-conversation hint.
        if (_lastMessageCount == 0) MessagesStack.Children.Clear();
        MessagesStack.Children.Add(BuildBubble(optimistic));
        // Keeps the count in step with the screen. With 3 shown, sending makes it 4. A poll that
        // returns 4 then skips the rebuild, while one that still returns 3 rebuilds without the
        // optimistic bubble.
        _lastMessageCount++;
        await ScrollToBottomAsync();

        Preferences.Default.Set("chat_last_msg",  text);
        Preferences.Default.Set("chat_last_time", DateTime.Now.ToString("HH:mm"));

        // The bubble and the preferences are updated before this call, so they show the message
        // even while the send is still pending.
        await _community.SendChatMessageAsync(_session.SessionId, senderName, text);
    }

    private async Task ScrollToBottomAsync()
    {
        // The short pause gives layout time to include the children just added. The scroll then
        // targets the largest possible offset to reach the end.
        await Task.Delay(80);
        await MessagesScroll.ScrollToAsync(0, double.MaxValue, true);
    }

    // ── Retour ────────────────────────────────────────────────────
    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();

    // ── Supprimer session ─────────────────────────────────────────
    private async void OnDeleteSessionTapped(object sender, TappedEventArgs e)
    {
        bool confirm = await DisplayAlert(
            "Supprimer", "Supprimer cette session ? L'historique sera effacé.",
            "Supprimer", "Annuler");
        if (!confirm) return;

        // Polling stops first so that a later refresh cannot write chat_last_msg or chat_last_time
        // again after they are removed.
        StopPolling();
        // Only local Preferences are cleared here; this handler makes no call to the community
        // service.
        Preferences.Default.Remove("chat_session_id");
        Preferences.Default.Remove("chat_name");
        Preferences.Default.Remove("chat_last_msg");
        Preferences.Default.Remove("chat_last_time");

        await Navigation.PopAsync();
    }
}
