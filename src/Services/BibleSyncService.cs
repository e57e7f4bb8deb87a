/*
 * Keeps a local Entity Framework cache of Bible books, chapters and verses filled from a web API.
 * SyncAsync fetches the whole book list and upserts every book, while EnsureChaptersAsync and
 * EnsureVersesAsync load one book's chapters or one chapter's verses on demand. All three share
 * one DbContext and HttpClient and deserialize into private DTO records with one case-insensitive
 * options instance. They insert or update rows by Id and then call SaveChangesAsync once. Failures
 * come back as false or a SyncError value rather than as exceptions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MelviNex.Data;
using MelviNex.Models.Bible;

namespace MelviNex.Services
{
    public class BibleSyncService
    {
        /// <summary>
        /// None means either a successful download or that rows were already cached, so callers
        /// cannot tell the two apart from this value.
        /// </summary>
        public enum SyncError { None, NotFound, NetworkError }

        private readonly LocalDbContext _db;
        private readonly HttpClient _http;

        /// <summary>
        /// Read once, when the type is first used; if the variable is unset, the built-in default
        /// address is used for every request.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("MELVINEX_API_URL") ?? "https://bible.example";

        public BibleSyncService(LocalDbContext db, HttpClient http)
        {
            _db = db;
            _http = http;
            // Override to a short timeout — the injected client has a default of 100 s
            if (_http.Timeout == TimeSpan.FromSeconds(100))
                _http.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>Sync all books from API and overwrite local cache.</summary>
        public async Task<bool> SyncAsync(IProgress<string> progress = null)
        {
            try
            {
                progress?.Report("Téléchargement de la liste des livres...");

                // A non-success status makes GetStringAsync throw, which the catch below turns
                // into false.
                var json = await _http.GetStringAsync($"{BaseUrl}/api/bible/books");
                var books = JsonSerializer.Deserialize<List<BookDto>>(json, JsonOpts);
                if (books == null || books.Count == 0) return false;

                foreach (var dto in books)
                {
                    // FindAsync checks tracked entities before querying, so a book Id repeated in
                    // the payload updates the entity added earlier instead of adding a second one.
                    var book = await _db.Books.FindAsync(dto.Id);
                    if (book == null)
                    {
                        book = new BibleBook();
                        _db.Books.Add(book);
                    }
                    MapBook(dto, book);
                }

                // Nothing is written until every book is mapped, so a failure mid-loop leaves the
                // stored rows unchanged.
                await _db.SaveChangesAsync();
                // Stored in round-trip ISO 8601 form, and only after the save succeeds.
                Preferences.Default.Set("BibleSyncDate", DateTime.UtcNow.ToString("O"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Download and cache chapters for a book. Returns None if already cached.</summary>
        public async Task<SyncError> EnsureChaptersAsync(int bookId, IProgress<string> progress = null)
        {
            // Any single stored chapter for the book counts as cached, so no request is made even
            // if other chapters are absent.
            var already = await _db.Chapters.AnyAsync(c => c.BookId == bookId);
            if (already) return SyncError.None;

            try
            {
                progress?.Report("Chargement des chapitres...");
                var response = await _http.GetAsync($"{BaseUrl}/api/bible/books/{bookId}/chapters");

                // Checked before EnsureSuccessStatusCode, which would otherwise throw on 404 and
                // have it reported as NetworkError.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return SyncError.NotFound;

                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var chapters = JsonSerializer.Deserialize<List<ChapterDto>>(json, JsonOpts);
                // An empty or null list is reported as NetworkError, not NotFound.
                if (chapters == null || chapters.Count == 0) return SyncError.NetworkError;

                foreach (var dto in chapters)
                {
                    var ch = await _db.Chapters.FindAsync(dto.Id);
                    if (ch == null) { ch = new BibleChapter(); _db.Chapters.Add(ch); }
                    ch.Id = dto.Id;
                    // The parent Id comes from the argument, not the payload, so rows always
                    // attach to the requested book.
                    ch.BookId = bookId;
                    ch.Number = dto.Number;
                }

                await _db.SaveChangesAsync();
                return SyncError.None;
            }
            catch (Exception)
            {
                return SyncError.NetworkError;
            }
        }

        /// <summary>Download and cache verses for a chapter. Returns None if already cached.</summary>
        public async Task<SyncError> EnsureVersesAsync(int chapterId, IProgress<string> progress = null)
        {
            // As with chapters, one stored verse marks the whole chapter as cached.
            var already = await _db.Verses.AnyAsync(v => v.ChapterId == chapterId);
            if (already) return SyncError.None;

            try
            {
                progress?.Report("Chargement des versets...");
                var response = await _http.GetAsync($"{BaseUrl}/api/bible/chapters/{chapterId}/verses");

                if (response.StatusCode == HttpStatusCode.NotFound)
                    return SyncError.NotFound;

                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var verses = JsonSerializer.Deserialize<List<VerseDto>>(json, JsonOpts);
                if (verses == null || verses.Count == 0) return SyncError.NetworkError;

                foreach (var dto in verses)
                {
                    var v = await _db.Verses.FindAsync(dto.Id);
                    if (v == null) { v = new BibleVerse(); _db.Verses.Add(v); }
                    v.Id = dto.Id;
                    v.ChapterId = chapterId;
                    v.Number = dto.Number;
                    v.Text = dto.Text;
                    v.IsPainDeVie = dto.IsPainDeVie;
                }

                await _db.SaveChangesAsync();
                return SyncError.None;
            }
            catch (Exception)
            {
                return SyncError.NetworkError;
            }
        }

        /// <summary>
        /// Lets camelCase JSON keys bind to the PascalCase record constructor parameters.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

        private static void MapBook(BookDto dto, BibleBook book)
        {
            book.Id = dto.Id;
            book.Name = dto.Name;
            book.NameFr = dto.NameFr;
            book.Abbreviation = dto.Abbreviation;
            // The integers are cast directly, so a number with no matching enum member is stored
            // as-is.
            book.Testament = (BibleTestament)dto.Testament;
            book.Category = (BookCategory)dto.Category;
            book.OrderIndex = dto.OrderIndex;
            book.Color = dto.Color;
            book.Description = dto.Description;
            book.CoverUrl = dto.CoverUrl;
        }

        // ── Local DTOs ────────────────────────────────────────────────────────────

        private record BookDto(
            int Id,
            string Name,
            string NameFr,
            string Abbreviation,
            int Testament,
            int Category,
            int OrderIndex,
            string Color,
            string Description,
            string CoverUrl);

        private record ChapterDto(int Id, int Number);

        private record VerseDto(int Id, int Number, string Text, bool IsPainDeVie);
    }
}
