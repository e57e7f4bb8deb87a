/*
 * Tests BibleService's notes and favourites against a fresh SQLite file seeded by NewDb.
 * ServiceRuleTests also uses NewDb for its own fixtures. Each test builds its own database, so the
 * order in which tests run does not matter. The ordering assertions check that both lists come
 * back newest first, and that an edit counts as newer.
 */
using Microsoft.EntityFrameworkCore;
using MelviNex.Data;
using MelviNex.Models.Bible;
using MelviNex.Services;

namespace MelviNex.Tests;

public class BibleServiceTests
{
    /// <summary>
    /// A new database file with one book, one chapter and three verses, as a sync leaves it.
    /// </summary>
    internal static LocalDbContext NewDb()
    {
        // A GUID in the file name gives every call its own database, so tests that run in parallel
        // never share rows.
        var path = Path.Combine(Path.GetTempPath(), $"melvinex-{Guid.NewGuid():N}.db");
        var db = new LocalDbContext(new DbContextOptionsBuilder<LocalDbContext>().UseSqlite($"Data Source={path}").Options);
        // The schema is applied before any row is added, so the seed below can be saved.
        db.MigrateSchema();
        db.Books.Add(new BibleBook { Id = 8, NameFr = "Ruth", Abbreviation = "Rt" });
        db.Chapters.Add(new BibleChapter { Id = 80, BookId = 8, Number = 1 });
        for (int n = 1; n <= 3; n++)
            db.Verses.Add(new BibleVerse { Id = 800 + n, ChapterId = 80, Number = n, Text = $"verset {n}" });
        db.SaveChanges();
        return db;
    }

    [Fact]
    public async Task Notes_are_saved_edited_and_deleted_newest_first()
    {
        var bible = new BibleService(NewDb());

        await bible.SaveNoteAsync(801, "première");
        await bible.SaveNoteAsync(802, "seconde");
        Assert.Equal(new[] { 802, 801 }, (await bible.GetAllNotesAsync()).Select(n => n.VerseId));

        // Saving again on verse 801 edits that note rather than adding a second one, and moves it
        // ahead of 802, so the order flips to 801, 802.
        await bible.SaveNoteAsync(801, "corrigée");
        var notes = await bible.GetAllNotesAsync();
        Assert.Equal(new[] { 801, 802 }, notes.Select(n => n.VerseId));
        Assert.Equal("corrigée", notes[0].Content);
        Assert.Equal("Ruth", notes[0].Verse.Chapter.Book.NameFr);

        await bible.DeleteNoteAsync(801);
        // Verse 803 has no note, and deleting it must not throw. One note, on 802, remains.
        await bible.DeleteNoteAsync(803);
        Assert.Null(await bible.GetNoteAsync(801));
        Assert.Single(await bible.GetAllNotesAsync());
    }

    [Fact]
    public async Task Toggling_a_favourite_returns_its_new_state_and_lists_newest_first()
    {
        var bible = new BibleService(NewDb());

        Assert.True(await bible.ToggleFavoriteAsync(803));
        Assert.True(await bible.ToggleFavoriteAsync(801));
        Assert.True(await bible.IsFavoriteAsync(801));
        var favorites = await bible.GetFavoritesAsync();
        Assert.Equal(new[] { 801, 803 }, favorites.Select(v => v.Id));
        Assert.Equal(1, favorites[0].Chapter.Number);

        // A second toggle on the same verse removes it and returns false.
        Assert.False(await bible.ToggleFavoriteAsync(801));
        Assert.False(await bible.IsFavoriteAsync(801));
        Assert.Equal(new[] { 803 }, (await bible.GetFavoritesAsync()).Select(v => v.Id));
    }
}
