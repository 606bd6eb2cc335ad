using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DalvoNo.Models;

/// <summary>
/// Mapping of the clients and of their treatments, applied from OnModelCreating.
/// </summary>
public static class ClientEntityConfig
{
    /// <summary>
    /// Clients (and, in the same table, the employees, told apart by the Discriminator column).
    /// </summary>
    public static void ConfigureEntity(EntityTypeBuilder<ClientSet> entity)
    {
        entity.ToTable("Clients");
    }

    /// <summary>
    /// A client's treatments: one row per client and DCI code; they go when the client goes.
    /// </summary>
    public static void ConfigureTraitements(EntityTypeBuilder<ClientTraitementSet> entity)
    {
        entity.ToTable("ClientTraitementSets");
        entity.HasKey(t => new { t.ClientSetId, t.CodeDCI });
        entity.HasOne<ClientSet>()
              .WithMany(c => c.ClientTratementSets)
              .HasForeignKey(t => t.ClientSetId)
              .OnDelete(DeleteBehavior.Cascade);
    }
}
