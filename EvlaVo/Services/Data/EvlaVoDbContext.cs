using EvlaVo.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvlaVo.Services.Data;

internal sealed class EvlaVoDbContext(DbContextOptions<EvlaVoDbContext> options) : DbContext(options)
{
    public DbSet<TranscriptionRecord> Transcriptions => Set<TranscriptionRecord>();
    public DbSet<WordReplacement> WordReplacements => Set<WordReplacement>();
    public DbSet<VocabularyWord> VocabularyWords => Set<VocabularyWord>();
    public DbSet<LifetimeMetrics> LifetimeMetrics => Set<LifetimeMetrics>();

    /// <summary>True when this call created the database, which is the one launch that seeds the default dictionary.</summary>
    internal static bool EnsureCreated(IDbContextFactory<EvlaVoDbContext> factory)
    {
        using var db = factory.CreateDbContext();
        if (Path.GetDirectoryName(db.Database.GetDbConnection().DataSource) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        if (!db.Database.EnsureCreated()) return false;
        // WAL is a property of the file, so it is set once here; quit paths checkpoint it.
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        return true;
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<TranscriptionRecord>().HasIndex(r => r.Timestamp);
        b.Entity<WordReplacement>().HasIndex(w => w.Original).IsUnique();
        b.Entity<VocabularyWord>().HasIndex(w => w.Word).IsUnique();
    }
}
