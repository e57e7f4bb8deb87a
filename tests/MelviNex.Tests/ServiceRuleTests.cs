/*
 * Checks service rules below the UI. The test doubles are FakeHandler, which answers every request
 * with one fixed status and body, and the API started by Api.StartAsync. BibleSyncService gets the
 * seeded database from BibleServiceTests.NewDb, so chapter 80 of book 8 already counts as cached.
 * The auth test installs a file-backed preference store first, because a new AuthService must read
 * the stored session back from it.
 */
using System.Net;
using MelviNex.Phone;
using MelviNex.Services;

namespace MelviNex.Tests;

public class ServiceRuleTests
{
    [Fact]
    public async Task Cached_chapters_and_verses_are_not_downloaded_again()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, "[]");
        var sync = new BibleSyncService(BibleServiceTests.NewDb(), new HttpClient(handler));

        Assert.Equal(BibleSyncService.SyncError.None, await sync.EnsureChaptersAsync(8));
        Assert.Equal(BibleSyncService.SyncError.None, await sync.EnsureVersesAsync(80));
        // Requests counts the calls that reach the handler. Zero proves both lookups were served
        // from the database.
        Assert.Equal(0, handler.Requests);
    }

    [Fact]
    public async Task Chapter_download_tells_absent_content_from_network_errors_and_writes_nothing()
    {
        var db = BibleServiceTests.NewDb();
        // Book 9 has no chapters yet, so every call below really downloads.
        db.Books.Add(new Models.Bible.BibleBook { Id = 9, NameFr = "Jonas" });
        db.SaveChanges();
        async Task<BibleSyncService.SyncError> Download(HttpStatusCode status, string body) =>
            await new BibleSyncService(db, new HttpClient(new FakeHandler(status, body))).EnsureChaptersAsync(9);

        Assert.Equal(BibleSyncService.SyncError.NotFound, await Download(HttpStatusCode.NotFound, ""));
        // An empty list with status 200 counts as a network error, not as absent content. Only 404
        // gives NotFound.
        Assert.Equal(BibleSyncService.SyncError.NetworkError, await Download(HttpStatusCode.OK, "[]"));
        Assert.Equal(BibleSyncService.SyncError.NetworkError, await Download(HttpStatusCode.InternalServerError, ""));
        Assert.Equal(BibleSyncService.SyncError.None, await Download(HttpStatusCode.OK, "[{\"id\":901,\"number\":1},{\"id\":902,\"number\":2}]"));
        // Downloaded chapters are stored under the requested book, even though the JSON carries no
        // book id.
        Assert.Equal(9, db.Chapters.Single(c => c.Id == 902).BookId);
        Assert.Equal(2, db.Chapters.Count(c => c.BookId == 9));
    }

    [Fact]
    public async Task Chat_messages_are_read_from_a_bare_list_or_a_session_object()
    {
        const string message = "{\"senderName\":\"Père Paul\",\"isAdmin\":true,\"content\":\"Je t'écoute.\",\"sentAt\":\"2026-12-14T18:05:00Z\"}";
        async Task<List<Models.Community.ChatMessageDto>> Read(HttpStatusCode status, string body) =>
            await new CommunityService(new HttpClient(new FakeHandler(status, body)), null!).GetChatMessagesAsync(Guid.NewGuid());

        var fromList = Assert.Single(await Read(HttpStatusCode.OK, $"[{message}]"));
        // The same message wrapped in a session object with a messages array is read the same way.
        var fromSession = Assert.Single(await Read(HttpStatusCode.OK, $"{{\"sessionId\":\"{Guid.NewGuid()}\",\"messages\":[{message}]}}"));
        Assert.True(fromList.IsAdmin);
        Assert.Equal("Je t'écoute.", fromSession.Content);
        // A 404 gives an empty list rather than an error.
        Assert.Empty(await Read(HttpStatusCode.NotFound, "{}"));
    }

    [Fact]
    public async Task Themes_page_and_type_reach_the_api()
    {
        await Api.StartAsync();
        var themes = new ThemesService(new HttpClient());

        var first = await themes.GetThemesAsync();
        var second = await themes.GetThemesAsync(page: 2);
        // Pages hold 20 themes and page 2 carries the rest, so this holds only while Total is
        // between 21 and 40.
        Assert.Equal(20, first.Items.Count);
        Assert.Equal(first.Total - 20, second.Items.Count);
        Assert.Empty(first.Items.Select(t => t.Id).Intersect(second.Items.Select(t => t.Id)));

        var prayers = await themes.GetThemesAsync("Prayer");
        Assert.NotEmpty(prayers.Items);
        Assert.All(prayers.Items, t => Assert.Equal("Prière", t.TypeLabel));
        Assert.Equal(prayers.Items.Count, prayers.Total);
        // An unknown id gives null.
        Assert.Null(await themes.GetThemeAsync(9999));
    }

    [Fact]
    public async Task A_refused_login_keeps_no_user_and_logout_clears_the_stored_session()
    {
        await Api.StartAsync();
        // Preferences is redirected to a Prefs file in a fresh temp folder, so sessions from other
        // tests cannot leak in.
        SystemUi.Install(new Prefs(Path.Combine(Directory.CreateTempSubdirectory().FullName, "preferences.json")),
            typeof(Preferences), "SetDefault");
        var auth = new AuthService(new HttpClient());

        Assert.True(await auth.RegisterAsync("Luc", "luc@example.org", "secret"));
        // Logging out first makes the refused login start with no session.
        await auth.LogoutAsync();
        Assert.False(await auth.LoginAsync("luc@example.org", "faux"));
        Assert.Null(auth.CurrentUser);
        Assert.Null(await auth.GetAccessTokenAsync());

        Assert.True(await auth.LoginAsync("luc@example.org", "secret"));
        // A new AuthService reads the stored session, as a relaunched app would.
        var restarted = new AuthService(new HttpClient());
        Assert.Equal("Luc", restarted.CurrentUser?.DisplayName);
        Assert.NotNull(await restarted.GetAccessTokenAsync());

        await restarted.LogoutAsync();
        // After logout, a fresh instance finds no stored user.
        Assert.Null(new AuthService(new HttpClient()).CurrentUser);
        Assert.Null(await restarted.GetAccessTokenAsync());
    }
}
