/*
 * Configures how SuiviChroniqueSet maps to the SuivisChroniques table, with a patient index and
 * date column types that follow the _useNpgsql flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DalvoNo.Models.Statistiques;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Models
{
    public partial class AppDbContext : DbContext
    {
        private void ConfigureSuiviChronique(EntityTypeBuilder<SuiviChroniqueSet> entity)
        {
            entity.ToTable("SuivisChroniques");

            // Columns run NumAssure then RangAd, so the index also serves lookups by NumAssure
            // alone.
            entity.HasIndex(s => new { s.NumAssure, s.RangAd })
                .HasDatabaseName("IX_SuivisChroniques_Patient");

            // PostgreSQL gets timestamp without time zone; otherwise datetime2 is used.
            entity.Property(s => s.CreeLe)
                .HasColumnType(_useNpgsql ? "timestamp" : "datetime2");

            entity.Property(s => s.FinTraitement)
                .HasColumnType(_useNpgsql ? "timestamp" : "datetime2");
        }
    }
}
