using Microsoft.EntityFrameworkCore;
using MelviNex.Models.Bible;

namespace MelviNex.Data;

/// <summary>
/// The local SQLite store: the Bible downloaded from the server, and the user's notes and
/// favourites.
/// </summary>
public class LocalDbContext : DbContext
{
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) { }

    public DbSet<BibleBook> Books => Set<BibleBook>();
    public DbSet<BibleChapter> Chapters => Set<BibleChapter>();
    public DbSet<BibleVerse> Verses => Set<BibleVerse>();
    public DbSet<LocalNote> Notes => Set<LocalNote>();
    public DbSet<LocalFavorite> Favorites => Set<LocalFavorite>();

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Books, chapters and verses keep the server's ids.
        model.Entity<BibleBook>().Property(b => b.Id).ValueGeneratedNever();
        model.Entity<BibleChapter>().Property(c => c.Id).ValueGeneratedNever();
        model.Entity<BibleVerse>().Property(v => v.Id).ValueGeneratedNever();
        model.Entity<LocalNote>().HasIndex(n => n.VerseId);
        model.Entity<LocalFavorite>().HasIndex(f => f.VerseId);
    }

    /// <summary>
    /// Creates the database file with the current schema when it does not exist yet.
    /// </summary>
    public void MigrateSchema() => Database.EnsureCreated();
}
