/*
 * Reads Bible books, chapters and verses from a local EF Core context, and stores per-verse notes
 * and favorites in the same store. Reads return ordered lists: books by OrderIndex, and chapters
 * and verses by Number. Note and favorite writes first look up the existing row by verse id. They
 * then add, change or remove that row and save at once. Notes and favorites are keyed by VerseId,
 * so each method treats the first match as the verse's entry.
 */
using Microsoft.EntityFrameworkCore;
using MelviNex.Data;
using MelviNex.Models.Bible;

namespace MelviNex.Services;

public class BibleService : IBibleService
{
    private readonly LocalDbContext _db;

    public BibleService(LocalDbContext db) => _db = db;

    public async Task<bool> HasDataAsync() =>
        await _db.Books.AnyAsync();

    public async Task<List<BibleBook>> GetBooksAsync() =>
        await _db.Books.OrderBy(b => b.OrderIndex).ToListAsync();

    public async Task<BibleBook?> GetBookAsync(int bookId) =>
        await _db.Books.FindAsync(bookId);

    public async Task<List<BibleChapter>> GetChaptersAsync(int bookId) =>
        await _db.Chapters
            .Where(c => c.BookId == bookId)
            .OrderBy(c => c.Number)
            .ToListAsync();

    public async Task<BibleChapter?> GetChapterWithVersesAsync(int chapterId)
    {
        var chapter = await _db.Chapters
            .Include(c => c.Book)
            .Include(c => c.Verses)
            .FirstOrDefaultAsync(c => c.Id == chapterId);

        // Include loads verses in no set order, so they are sorted by Number here in memory. An
        // unknown chapter id returns null and skips the sort.
        if (chapter != null)
            chapter.Verses = chapter.Verses.OrderBy(v => v.Number).ToList();

        return chapter;
    }

    public async Task<int> GetTotalChaptersAsync(int bookId) =>
        await _db.Chapters.CountAsync(c => c.BookId == bookId);

    // Notes
    public async Task<LocalNote?> GetNoteAsync(int verseId) =>
        await _db.Notes.FirstOrDefaultAsync(n => n.VerseId == verseId);

    /// <summary>
    /// Works as an upsert by verse id: the first call adds a note, and later calls overwrite
    /// Content and stamp UpdatedAt in UTC. In either case a single SaveChangesAsync commits the
    /// change.
    /// </summary>
    public async Task SaveNoteAsync(int verseId, string content)
    {
        var note = await _db.Notes.FirstOrDefaultAsync(n => n.VerseId == verseId);
        if (note == null)
        {
            _db.Notes.Add(new LocalNote { VerseId = verseId, Content = content });
        }
        else
        {
            note.Content = content;
            note.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync();
    }

    public async Task DeleteNoteAsync(int verseId)
    {
        var note = await _db.Notes.FirstOrDefaultAsync(n => n.VerseId == verseId);
        // Deleting for a verse that has no note does nothing and skips saving.
        if (note != null)
        {
            _db.Notes.Remove(note);
            await _db.SaveChangesAsync();
        }
    }

    // Favorites
    public async Task<bool> IsFavoriteAsync(int verseId) =>
        await _db.Favorites.AnyAsync(f => f.VerseId == verseId);

    /// <summary>
    /// Returns the state after the toggle: true when a favorite was added, false when one was
    /// removed.
    /// </summary>
    public async Task<bool> ToggleFavoriteAsync(int verseId)
    {
        var fav = await _db.Favorites.FirstOrDefaultAsync(f => f.VerseId == verseId);
        if (fav == null)
        {
            _db.Favorites.Add(new LocalFavorite { VerseId = verseId });
            await _db.SaveChangesAsync();
            return true;
        }
        else
        {
            _db.Favorites.Remove(fav);
            await _db.SaveChangesAsync();
            return false;
        }
    }

    /// <summary>
    /// The newest favorites come first by CreatedAt, and the result holds the verses rather than
    /// the favorite rows.
    /// </summary>
    public async Task<List<BibleVerse>> GetFavoritesAsync() =>
        await _db.Favorites
            .Include(f => f.Verse)
                .ThenInclude(v => v.Chapter)
                    .ThenInclude(c => c.Book)
            .OrderByDescending(f => f.CreatedAt)
            .Select(f => f.Verse)
            .ToListAsync();

    /// <summary>
    /// Notes come back with the most recently updated first, and each includes its verse, chapter
    /// and book.
    /// </summary>
    public async Task<List<LocalNote>> GetAllNotesAsync() =>
        await _db.Notes
            .Include(n => n.Verse)
                .ThenInclude(v => v.Chapter)
                    .ThenInclude(c => c.Book)
            .OrderByDescending(n => n.UpdatedAt)
            .ToListAsync();
}
