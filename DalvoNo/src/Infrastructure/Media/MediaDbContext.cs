using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Infrastructure.Media;

/// <summary>
/// The media database (photos and voice notes), kept apart from the main database so that its
/// bulk stays out of the main backups. Its connection comes from DALVONO_PG_MEDIA_CONN; its schema
/// is made by its migrations (Database.Migrate), like the main database.
/// </summary>
public class MediaDbContext : DbContext
{
    public DbSet<ClientVoiceNoteSet> ClientVoiceNotes { get; set; }
    public DbSet<InstanceVoiceNoteSet> InstanceVoiceNotes { get; set; }
    public DbSet<OrdonnancierPhotoSet> OrdonnancierPhotos { get; set; }
    public DbSet<PaiementFournisseurPhotoSet> PaiementFournisseurPhotos { get; set; }
    public DbSet<TachePieceSet> TachePieces { get; set; }

    public MediaDbContext() { }

    public MediaDbContext(DbContextOptions<MediaDbContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (optionsBuilder.IsConfigured)
            return;

        // Same DateTime behaviour as the main context (timestamp without time zone columns).
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Environment variable first, else the local default (same server as the main database).
        var connStr = Environment.GetEnvironmentVariable("DALVONO_PG_MEDIA_CONN");
        if (string.IsNullOrWhiteSpace(connStr))
            connStr = "Host=localhost;Port=5433;Database=DalvoNoMediaDB;Username=dalvono;Password=YOUR_PASSWORD;Timeout=30";

        optionsBuilder.UseNpgsql(connStr);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ClientVoiceNoteSet>(e =>
        {
            e.ToTable("ClientVoiceNotes");
            e.HasIndex(x => x.ClientSetId).HasDatabaseName("IX_ClientVoiceNotes_ClientSetId");
        });
        modelBuilder.Entity<InstanceVoiceNoteSet>(e =>
        {
            e.ToTable("InstanceVoiceNotes");
            e.HasIndex(x => x.SortieVenteChifaId).HasDatabaseName("IX_InstanceVoiceNotes_SortieVenteChifaId");
        });
        modelBuilder.Entity<OrdonnancierPhotoSet>(e => e.ToTable("OrdonnancierPhotos"));
        modelBuilder.Entity<PaiementFournisseurPhotoSet>(e => e.ToTable("PaiementFournisseurPhotos"));
        modelBuilder.Entity<TachePieceSet>(e =>
        {
            e.ToTable("TachePieces");
            e.Property(x => x.ContentType).HasMaxLength(60);
            e.Property(x => x.Type).HasMaxLength(20);
            e.HasIndex(x => x.TacheId).HasDatabaseName("IX_TachePieces_TacheId");
        });
    }
}
