/*
 * Bible data access keyed by ids: books, a book's chapters, a chapter with its verses, and notes
 * and favourites kept per verse id. BooksPage calls HasDataAsync before reading anything and
 * starts a download when it returns false.
 */
using MelviNex.Models.Bible;

namespace MelviNex.Services;

public interface IBibleService
{
    Task<bool> HasDataAsync();
    Task<List<BibleBook>> GetBooksAsync();
    Task<BibleBook?> GetBookAsync(int bookId);
    Task<List<BibleChapter>> GetChaptersAsync(int bookId);
    Task<BibleChapter?> GetChapterWithVersesAsync(int chapterId);
    Task<int> GetTotalChaptersAsync(int bookId);
    Task<LocalNote?> GetNoteAsync(int verseId);
    Task SaveNoteAsync(int verseId, string content);
    Task DeleteNoteAsync(int verseId);
    Task<bool> IsFavoriteAsync(int verseId);
    Task<bool> ToggleFavoriteAsync(int verseId);
    Task<List<BibleVerse>> GetFavoritesAsync();
    Task<List<LocalNote>> GetAllNotesAsync();
}
