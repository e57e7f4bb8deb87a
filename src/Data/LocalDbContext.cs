using Microsoft.EntityFrameworkCore;
using MelviNex.Models.Bible;

namespace MelviNex.Data;

/// <summary>
/// The local SQLite store: the Bible downloaded from the server, under the server's ids (the sync
/// sets them before saving), and the user's notes and favourites.
/// </summary>
public class LocalDbContext : DbContext
{
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) { }

    public DbSet<BibleBook> Books => Set<BibleBook>();
    public DbSet<BibleChapter> Chapters => Set<BibleChapter>();
    public DbSet<BibleVerse> Verses => Set<BibleVerse>();
    public DbSet<LocalNote> Notes => Set<LocalNote>();
    public DbSet<LocalFavorite> Favorites => Set<LocalFavorite>();

    /// <summary>
    /// Creates the database file with the current schema when it does not exist yet.
    /// </summary>
    public void MigrateSchema() => Database.EnsureCreated();
}
