// Stand-in for the MelviNex servers: every route the app's services call, on data files and in-memory state.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace MelviNex.Api;

record BookData(int Id, string Name, string NameFr, string Abbreviation, int Testament, int Category, int OrderIndex,
    string Color, string Description, List<string>? PainDeVie, List<List<string>> Chapters);
record Verse(int Id, int Number, string Text, bool IsPainDeVie);
record Chapter(int Id, BookData Book, int Number, List<Verse> Verses);
record Saint(int Month, int Day, string Name);
record Theme(int Id, string Title, string Type, string VerseRef, string VerseText, string Content, string AuthorName)
{
    public static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
        { ["Comment"] = "Commentaire", ["Exegesis"] = "Exégèse", ["Catechesis"] = "Catéchèse", ["Prayer"] = "Prière", ["Reference"] = "Référence" };
    public string TypeLabel => Labels[Type];
}
record Post(string AuthorName, DateTime At, string Content, string? ImageUrl);
record Message(string SenderName, bool IsAdmin, string Content, string SentAt);
record ChatSession(Guid SessionId, string AnonymousName, List<Message> Messages);
record Creds(string? DisplayName, string? Email, string? Password);
record ChatText(string? AnonymousName, string? SenderName, string? Content);
record PrayerBody(string? Intention, DateTime ScheduledAt, int DurationMinutes);

class User
{
    public string DisplayName { get; set; } = "";
    public string Email { get; init; } = "";
    public string? AvatarUrl { get; set; }
    public bool CanAnnotate => true;
    [System.Text.Json.Serialization.JsonIgnore] public string Password { get; init; } = "";
}

class Gathering
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string TypeLabel { get; init; } = "";
    public DateTime Date { get; init; }
    public int Participants { get; init; }
    public int? Duration { get; init; }
    public HashSet<User> Members { get; } = [];
    public List<Post> Posts { get; } = [];
}

static class Routes
{
    static readonly string[] Days = ["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"];
    static readonly string[] Months = ["janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre"];

    static string DateLabel(DateTime t) => $"{Days[(int)t.DayOfWeek]} {t.Day} {Months[t.Month - 1]} {t.Year} · {t.Hour:00}:{t.Minute:00}";

    static string TimeAgo(DateTime at)
    {
        var d = DateTime.UtcNow - at;
        return d.TotalMinutes < 1 ? "à l'instant" : d.TotalHours < 1 ? $"il y a {(int)d.TotalMinutes} min"
            : d.TotalDays < 1 ? $"il y a {(int)d.TotalHours} h" : $"il y a {(int)d.TotalDays} j";
    }

    public static void Map(WebApplication app)
    {
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        T Load<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", file)), json)!;

        // Requests run one at a time, so the in-memory state below needs no locks.
        var gate = new SemaphoreSlim(1);
        app.Use(async (ctx, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });

        // Bible: chapter id = book id * 100 + number, verse id = chapter id * 100 + number.
        var books = Load<List<BookData>>("bible.json").OrderBy(b => b.OrderIndex).ToList();
        var chapters = books.SelectMany(b => b.Chapters.Select((verses, i) =>
        {
            int id = b.Id * 100 + i + 1;
            return new Chapter(id, b, i + 1, verses.Select((text, j) =>
                new Verse(id * 100 + j + 1, j + 1, text, b.PainDeVie?.Contains($"{i + 1}:{j + 1}") == true)).ToList());
        })).ToDictionary(c => c.Id);
        var painDeVie = chapters.Values.SelectMany(c => c.Verses.Where(v => v.IsPainDeVie)
            .Select(v => new { text = v.Text, reference = $"{c.Book.NameFr} {c.Number},{v.Number}" })).ToList();

        app.MapGet("/api/bible/books", () => books.Select(b => new
            { b.Id, b.Name, b.NameFr, b.Abbreviation, b.Testament, b.Category, b.OrderIndex, b.Color, b.Description, CoverUrl = (string?)null }));
        app.MapGet("/api/bible/books/{id:int}/chapters", (int id) =>
        {
            var list = chapters.Values.Where(c => c.Book.Id == id).Select(c => new { c.Id, c.Number }).ToList();
            return list.Count == 0 ? Results.NotFound() : Results.Ok(list);
        });
        app.MapGet("/api/bible/chapters/{id:int}/verses", (int id) =>
            chapters.TryGetValue(id, out var c) ? Results.Ok(c.Verses) : Results.NotFound());

        // Accounts, tokens and uploaded files.
        var users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, User>();
        var files = new Dictionary<string, byte[]>();
        User? Me(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ")
            && tokens.TryGetValue(h[7..], out var u) ? u : null;
        object SignIn(User u)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = u;
            return new { accessToken = token, user = u };
        }
        string Store(HttpContext ctx, string dir, IFormFile file)
        {
            var ext = Path.GetExtension(file.FileName);
            var name = $"{Guid.NewGuid():N}{(ext == "" ? ".jpg" : ext)}";
            using var ms = new MemoryStream();
            file.CopyTo(ms);
            files[$"{dir}/{name}"] = ms.ToArray();
            return $"{ctx.Request.Scheme}://{ctx.Request.Host}/{dir}/{name}";
        }
        var types = new FileExtensionContentTypeProvider();
        foreach (var dir in new[] { "avatars", "uploads" })
            app.MapGet($"/{dir}/{{name}}", (string name) => files.TryGetValue($"{dir}/{name}", out var bytes)
                ? Results.File(bytes, types.TryGetContentType(name, out var type) ? type : "image/jpeg") : Results.NotFound());

        app.MapPost("/api/auth/register", (Creds c) =>
        {
            if (string.IsNullOrWhiteSpace(c.DisplayName) || string.IsNullOrWhiteSpace(c.Email) || string.IsNullOrEmpty(c.Password))
                return Results.BadRequest();
            if (users.ContainsKey(c.Email.Trim())) return Results.Conflict();
            var u = users[c.Email.Trim()] = new User { DisplayName = c.DisplayName.Trim(), Email = c.Email.Trim(), Password = c.Password };
            return Results.Ok(SignIn(u));
        });
        app.MapPost("/api/auth/login", (Creds c) =>
            users.TryGetValue(c.Email?.Trim() ?? "", out var u) && u.Password == c.Password ? Results.Ok(SignIn(u)) : Results.Unauthorized());

        app.MapGet("/api/profile", (HttpContext ctx) => Me(ctx) is { } u ? Results.Ok(u) : Results.Unauthorized());
        app.MapPut("/api/profile", (HttpContext ctx, Creds c) =>
        {
            if (Me(ctx) is not { } u) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(c.DisplayName)) return Results.BadRequest();
            u.DisplayName = c.DisplayName.Trim();
            return Results.Ok(u);
        });
        app.MapPost("/api/profile/avatar", async (HttpContext ctx) =>
        {
            if (Me(ctx) is not { } u) return Results.Unauthorized();
            if (!ctx.Request.HasFormContentType || (await ctx.Request.ReadFormAsync()).Files["avatar"] is not { } file)
                return Results.BadRequest();
            u.AvatarUrl = Store(ctx, "avatars", file);
            return Results.Ok(new { avatarUrl = u.AvatarUrl });
        });

        app.MapGet("/api/home", () =>
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            var (semaine, couleur) = Liturgy.Of(today);
            return new { verseOfDay = painDeVie[today.DayNumber % painDeVie.Count], liturgical = new { semaine, couleur } };
        });

        // Community: events and prayer chains share one shape.
        var events = Load<List<Gathering>>("events.json").ToDictionary(e => e.Id);
        var prayers = new List<Gathering>();
        var saints = Load<List<Saint>>("saints.json");
        var chats = new Dictionary<Guid, ChatSession>();
        object Dto(Gathering g, User? me) => new
        {
            g.Id, g.Title, g.TypeLabel,
            DateLabel = DateLabel(g.Date) + (g.Duration is int m ? $" · {m} min" : ""),
            ParticipantCount = g.Participants + g.Members.Count,
            IsParticipant = me != null && g.Members.Contains(me)
        };

        app.MapGet("/api/community/events", (HttpContext ctx) => events.Values.OrderBy(e => e.Date).Select(e => Dto(e, Me(ctx))));
        app.MapGet("/api/community/events/{id:int}", (HttpContext ctx, int id) =>
            events.TryGetValue(id, out var e) ? Results.Ok(Dto(e, Me(ctx))) : Results.NotFound());
        app.MapGet("/api/community/events/{id:int}/posts", (int id) => events.TryGetValue(id, out var e)
            ? Results.Ok(e.Posts.OrderByDescending(p => p.At).Select(p => new { p.AuthorName, TimeAgo = TimeAgo(p.At), p.Content, p.ImageUrl }))
            : Results.NotFound());
        app.MapPost("/api/community/events/{id:int}/posts", async (HttpContext ctx, int id) =>
        {
            if (Me(ctx) is not { } u) return Results.Unauthorized();
            if (!events.TryGetValue(id, out var e)) return Results.NotFound();
            string? content, image = null;
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                content = form["content"];
                if (form.Files["image"] is { } file) image = Store(ctx, "uploads", file);
            }
            else content = (await ctx.Request.ReadFromJsonAsync<ChatText>())?.Content;
            if (string.IsNullOrWhiteSpace(content) && image == null) return Results.BadRequest();
            e.Posts.Add(new Post(u.DisplayName, DateTime.UtcNow, content?.Trim() ?? "", image));
            return Results.Ok();
        });
        app.MapPost("/api/community/events/{id:int}/join", (HttpContext ctx, int id) =>
        {
            if (Me(ctx) is not { } u) return Results.Unauthorized();
            if (!events.TryGetValue(id, out var e)) return Results.NotFound();
            e.Members.Add(u);
            return Results.Ok();
        });

        app.MapGet("/api/community/prayers", (HttpContext ctx) => prayers.OrderBy(p => p.Date).Select(p => Dto(p, Me(ctx))));
        app.MapPost("/api/community/prayers", (HttpContext ctx, PrayerBody b) =>
        {
            if (Me(ctx) is not { } u) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(b.Intention) || b.DurationMinutes <= 0) return Results.BadRequest();
            var chain = new Gathering
            {
                Id = 1000 + prayers.Count + 1, Title = b.Intention.Trim(), TypeLabel = "Chaîne de prière",
                Date = b.ScheduledAt, Duration = b.DurationMinutes
            };
            chain.Members.Add(u);
            prayers.Add(chain);
            return Results.Created($"/api/community/prayers/{chain.Id}", Dto(chain, u));
        });

        app.MapGet("/api/community/saints", (int? month) => saints.Where(s => s.Month == (month ?? DateTime.Now.Month))
            .OrderBy(s => s.Day).Select(s => new { s.Name, s.Day }));

        // Anonymous listening chat; /reply is the counsellor's side.
        app.MapPost("/api/community/chat/start", (ChatText b) =>
        {
            var s = new ChatSession(Guid.NewGuid(), string.IsNullOrWhiteSpace(b.AnonymousName) ? "Anonyme" : b.AnonymousName.Trim(), []);
            chats[s.SessionId] = s;
            return new { s.SessionId };
        });
        app.MapGet("/api/community/chat/{id:guid}", (Guid id) => chats.TryGetValue(id, out var s) ? Results.Ok(s) : Results.NotFound());
        IResult Say(Guid id, ChatText b, bool admin)
        {
            if (!chats.TryGetValue(id, out var s)) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(b.Content)) return Results.BadRequest();
            var name = string.IsNullOrWhiteSpace(b.SenderName) ? (admin ? "Accompagnateur" : s.AnonymousName) : b.SenderName.Trim();
            s.Messages.Add(new Message(name, admin, b.Content.Trim(), DateTime.UtcNow.ToString("o")));
            return Results.Ok();
        }
        app.MapPost("/api/community/chat/{id:guid}/send", (Guid id, ChatText b) => Say(id, b, false));
        app.MapPost("/api/community/chat/{id:guid}/reply", (Guid id, ChatText b) => Say(id, b, true));

        // Themes: paged, optionally filtered by type key.
        var themes = Load<List<Theme>>("themes.json");
        app.MapGet("/api/themes", (int? page, int? pageSize, string? type) =>
        {
            var list = themes.Where(t => string.IsNullOrEmpty(type) || t.Type.Equals(type, StringComparison.OrdinalIgnoreCase)).ToList();
            int size = Math.Max(pageSize ?? 20, 1), skip = (Math.Max(page ?? 1, 1) - 1) * size;
            return new { items = list.Skip(skip).Take(size), total = list.Count };
        });
        app.MapGet("/api/themes/{id:int}", (int id) => themes.FirstOrDefault(t => t.Id == id) is { } t ? Results.Ok(t) : Results.NotFound());
    }
}
