/*
 * Builds the Entity Framework Core model. Shared configuration from the security, messaging and
 * sync extension methods is applied first. Every DateTime property known at that point then gets a
 * kind-clearing converter. After that, each entity's keys, relations, delete behaviour, indexes,
 * precision, column names and triggers are set, choosing SQL Server or PostgreSQL syntax through
 * _useNpgsql wherever the two differ. Products use table-per-type mapping, entries use a string
 * discriminator, and sorties and their lines form hierarchies declared with HasBaseType. A final
 * PostgreSQL pass rewrites remaining GETDATE() defaults to now(), so it has to stay after every
 * configuration step, including the helper methods called near the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Sync.Library.Extensions;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Messaging.Persistance.Configurations;
using DalvoNo.Models.SyncMirror; 
using BrinoVan.DomainModels.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace DalvoNo.Models
{
    public partial class AppDbContext : DbContext
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Shared configuration is applied before anything else, so a later fluent call in this
            // method on the same property or relation overrides what these extensions set, because
            // EF Core keeps the last configuration given.
            modelBuilder.ApplySecurityModel();
            modelBuilder.ApplyMessagingConfiguration();
            modelBuilder.ConfigureSyncMetadata();

            // The converter clears DateTimeKind in both directions without moving the clock: 10:00
            // with kind Utc is stored as 10:00, and a value read back is 10:00 with kind
            // Unspecified. A single instance is shared by every property it is attached to.
            var utcConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
                v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified),
                v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified));

            // Only entity types already in the model at this point are visited; a type first added
            // by a later Entity call or helper method in this method does not receive the
            // converter.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var property in entityType.GetProperties())
                {
                    // Nullable DateTime properties get the same non-nullable converter; EF Core
                    // passes nulls through without calling it.
                    if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                    {
                        // Properties configured with HasColumnType further down keep this
                        // converter, because column type and value conversion are separate
                        // settings.
                        property.SetValueConverter(utcConverter);
                    }
                }
            }

            // --- Configuration de la précision décimale pour la quantité ---

            // DalvoNo.Models/StockSet.cs → Qte
            modelBuilder.Entity<StockSet>()
                .Property(e => e.Qte)
                .HasPrecision(18, 6);

            // DalvoNo.Models/StockTransaction.cs → Qte
            modelBuilder.Entity<StockTransaction>()
                .Property(e => e.Qte)
                .HasPrecision(18, 6);

            // DalvoNo.Models/LigneSortieSet.cs → Qte, QteUnites
            modelBuilder.Entity<LigneSortieSet>()
                .Property(e => e.Qte)
                .HasPrecision(18, 6);

            // QteUnites uses the same 18,6 precision as Qte: up to 12 digits before the decimal
            // point and 6 after, so a fractional amount such as 0.333333 of a box is kept exactly.
            modelBuilder.Entity<LigneSortieSet>()
                .Property(e => e.QteUnites)
                .HasPrecision(18, 6);

            // DalvoNo.Models/LigneEntreeSet.cs → ValeurBonus, Qte, QteSortie, QteStock
            modelBuilder.Entity<LigneEntreeSet>()
                .Property(e => e.ValeurBonus)
                .HasPrecision(18, 6);

            // All four quantity columns of an entry line share the same scale, so stock arithmetic
            // between them, such as Qte minus QteSortie, does not lose decimals on storage.
            modelBuilder.Entity<LigneEntreeSet>()
                .Property(e => e.Qte)
                .HasPrecision(18, 6);

            modelBuilder.Entity<LigneEntreeSet>()
                .Property(e => e.QteSortie)
                .HasPrecision(18, 6);

            modelBuilder.Entity<LigneEntreeSet>()
                .Property(e => e.QteStock)
                .HasPrecision(18, 6);

            // DalvoNo.Models/ProduitSet.cs → QteStock
            modelBuilder.Entity<ProduitSet>()
                .Property(e => e.QteStock)
                .HasPrecision(18, 6);

            // DalvoNo.Models/LigneInventaireSet.cs → QteAvant, QteApres, QteDiff
            modelBuilder.Entity<LigneInventaireSet>()
                .Property(e => e.QteAvant)
                .HasPrecision(18, 6);

            // QteDiff uses the same scale as QteAvant and QteApres, so a difference such as 12.25
            // minus 10.5 giving 1.75 is stored exactly like its operands.
            modelBuilder.Entity<LigneInventaireSet>()
                .Property(e => e.QteApres)
                .HasPrecision(18, 6);

            modelBuilder.Entity<LigneInventaireSet>()
                .Property(e => e.QteDiff)
                .HasPrecision(18, 6);

                  
            modelBuilder.Entity<DalvoNo.Messaging.Core.Entities.MessagingConfig>(entity =>
            {
                // ProviderName is the primary key, so each provider name has at most one
                // configuration row; the 20-character limit also bounds the key column.
                entity.HasKey(e => e.ProviderName);
                entity.Property(e => e.ProviderName).HasMaxLength(20);
            });

            modelBuilder.Entity<PosteSet>(entity =>
            {
                // Non-unique index: several postes may share the same NumeroSerie.
                entity.HasIndex(p => p.NumeroSerie);

                // Self-reference: a poste may point to another poste through PosteCaisseId and has
                // no inverse collection; Restrict blocks deleting a poste that others still
                // reference.
                entity.HasOne<PosteSet>(p => p.PosteCaisse)
                      .WithMany()
                      .HasForeignKey(p => p.PosteCaisseId)
                      .OnDelete(DeleteBehavior.Restrict);

                entity.HasIndex(p => p.PosteCaisseId);
            });

            // Configuration de la précision des decimal pour ParametreSet
            modelBuilder.Entity<ParametreSet>(entity =>
            {
                // Rates and ratios keep four decimals, for example a rate of 0.1900 or a factor of
                // 1.2500, with up to 14 digits before the decimal point.
                entity.Property(e => e.TauxTvaParapharmacie).HasPrecision(18, 4);
                entity.Property(e => e.TauxTvaMedicament).HasPrecision(18, 4);
                entity.Property(e => e.MargeFaibleRatio).HasPrecision(18, 4);
                entity.Property(e => e.FacteurSaisonnier).HasPrecision(18, 4);
                entity.Property(e => e.ToleranceEcartCaisse).HasPrecision(18, 4);
            });

            // Client and treatment mapping is passed to static builder methods of
            // ClientEntityConfig; the ClientSet index and NinHash settings further down add to
            // that configuration.
            modelBuilder.Entity<ClientSet>(ClientEntityConfig.ConfigureEntity);
            modelBuilder.Entity<ClientTraitementSet>(ClientEntityConfig.ConfigureTraitements);
            


            // ----------------------  ClientRelations ----------------


            modelBuilder.Entity<ClientRelationSet>(entity =>
            {
                // The table name is fixed here, so renaming the class does not rename the table.
                entity.ToTable("ClientRelations");

                // Each relation row links two clients, and both foreign keys cascade, so deleting
                // either client deletes the row. The client's Relations and RelationsInverses
                // collections are the two inverse sides.
                entity.HasOne(r => r.ClientSet)
                    .WithMany(c => c.Relations)
                    .HasForeignKey(r => r.ClientSetId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Le client lié
                entity.HasOne(r => r.ClientLieSet)
                    .WithMany(c => c.RelationsInverses)
                    .HasForeignKey(r => r.ClientLieSetId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Index unique sur la paire
                entity.HasIndex(r => new { r.ClientSetId, r.ClientLieSetId })
                    .IsUnique()
                    .HasDatabaseName("UX_ClientRelations_Paire");

                // Index recherche inverse
                entity.HasIndex(r => r.ClientLieSetId)
                    .HasDatabaseName("IX_ClientRelations_ClientLieSetId");

                // Conversion enum → string pour LienParente
                entity.Property(r => r.LienParente)
                    .HasConversion<string>()
                    .HasMaxLength(50);

                // Type de colonne DateTime selon le fournisseur
                entity.Property(r => r.DateCreation)
                    .HasColumnType(_useNpgsql ? "timestamp" : "datetime2");
            });

            // ---------------------- ClientNote   ----------------



            // ClientNoteSet
            modelBuilder.Entity<ClientNoteSet>(entity =>
            {
                entity.ToTable("ClientNotes");

                // Notes have no collection on the client (WithMany is empty) and are deleted
                // together with their client.
                entity.HasOne(n => n.ClientSet)
                    .WithMany()
                    .HasForeignKey(n => n.ClientSetId)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasIndex(n => n.ClientSetId)
                    .HasDatabaseName("IX_ClientNotes_ClientSetId");

                // The column type follows the provider: timestamp on PostgreSQL, datetime2 on SQL
                // Server.
                entity.Property(n => n.CreeLe)
                    .HasColumnType(_useNpgsql ? "timestamp" : "datetime2");
            });


            // SuiviChroniqueSet
            modelBuilder.Entity<SuiviChroniqueSet>(ConfigureSuiviChronique);



            // ---------------------- Fournisseur   ----------------
            modelBuilder.Entity<FournisseurSet>(entity =>
            {
                // Supplier Ids are supplied by the caller; neither EF Core nor the database
                // generates them.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.CreatedAt)
                  .HasColumnType(_useNpgsql ? "timestamp" : "datetime2");
                // Declaring the trigger makes the SQL Server provider avoid a plain OUTPUT clause
                // when saving to this table, which SQL Server does not allow on tables with
                // enabled triggers.
                entity.ToTable(t => t.HasTrigger("trg_RecalculateFournisseurSolde_On_SoldeInitialChange"));
                
            });

            // ---------------------- PharmaciePartenaire   ----------------
            modelBuilder.Entity<PharmaciePartenaireSet>(entity =>
            {
                // The database computes the default at insert time. With ValueGeneratedOnAdd, a
                // CreatedAt left at its CLR default is not sent, and the stored value is read back
                // after saving.
                entity.Property(e => e.CreatedAt)
                      .HasDefaultValueSql(_useNpgsql ? "now()" : "GETDATE()")
                      .ValueGeneratedOnAdd();

                // Unique only among rows that have a PortalPharmacieId: any number of partners may
                // have none, but two partners cannot share a value. The filter quotes the column
                // the way each provider expects.
                entity.HasIndex(e => e.PortalPharmacieId)
                      .IsUnique()
                      .HasFilter(_useNpgsql ? "\"PortalPharmacieId\" IS NOT NULL" : "[PortalPharmacieId] IS NOT NULL")
                      .HasDatabaseName("IX_PharmaciePartenaireSet_PortalPharmacieId");
            });            
            // ---------------------- Produit hérarchie   ----------------
            modelBuilder.Entity<ProduitSet>(entity =>
            {
                entity.ToTable("Produits");
                entity.Property(e => e.Id)
                  .ValueGeneratedNever();  // L'Id est fourni manuellement (partagé TPT produit <-> medicament <-> Parapharmacie)


                // With table-per-type mapping, each type in ProduitSet's hierarchy that calls
                // ToTable gets its own table, and a derived row carries the same primary key as
                // its Produits row. This is why Id is never generated here.
                entity.UseTptMappingStrategy();


                // CodeCourt is filled from ProduitCodeCourtSeq on insert and read back after
                // SaveChanges; because the sequence starts at 1, the first three products get 1, 2
                // and 3.
                entity.Property(e => e.CodeCourt)
                      .HasDefaultValueSql("nextval('\"ProduitCodeCourtSeq\"')")
                      .ValueGeneratedOnAdd();

                // New products start with DernierSequenceLot = 0 at the database level.
                entity.Property(e => e.DernierSequenceLot)
                     .HasDefaultValue(0);

                // Actif / QteModifiableManuellement : ignorés par EF Core à l'insertion
                // et à la mise à jour, la valeur par défaut de la base s'applique.
                entity.Property(e => e.Actif)
                      .HasDefaultValue(true)
                      .Metadata.SetBeforeSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
                // Together with the before-save setting, EF Core never writes Actif. Inserts take
                // the database default of true and updates leave the column untouched, so setting
                // Actif = false in C# is not saved.
                entity.Property(e => e.Actif)
                      .Metadata.SetAfterSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
                // Same rule as Actif, with a default of false: the database value only changes
                // through writes made outside EF Core.
                entity.Property(e => e.QteModifiableManuellement)
                      .HasDefaultValue(false)
                      .Metadata.SetBeforeSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
                entity.Property(e => e.QteModifiableManuellement)
                      .Metadata.SetAfterSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
                // The filter is the boolean column itself, so only rows where
                // QteModifiableManuellement is true are indexed.
                entity.HasIndex(e => e.QteModifiableManuellement)
                      .HasDatabaseName("IX_Produits_QteModifiableManuellement")
                      .HasFilter("\"QteModifiableManuellement\"");
            });

            // This is the sequence read by the CodeCourt default above; the name must match the
            // one quoted in nextval.
            modelBuilder.HasSequence<int>("ProduitCodeCourtSeq")
                .StartsAt(1);

            modelBuilder.Entity<SPMedicament>(entity =>
            {
                entity.ToTable("Medicaments");

                // These indexes back lookups by code, by registration number, by each foreign key
                // and by the two flags; none of them is unique.
                entity.HasIndex(e => e.CodeCNAS);
                entity.HasIndex(e => e.NumeroEnregistrement);
                entity.HasIndex(e => e.DCIId);
                entity.HasIndex(e => e.FormeId);
                entity.HasIndex(e => e.FabricantId);
                entity.HasIndex(e => e.NomMarqueId);
                entity.HasIndex(e => e.Remboursable);
                entity.HasIndex(e => e.EstGenerique);

                // TarifRef keeps two decimals. TauxRemboursement, with precision 5 and scale 2,
                // tops out at 999.99, for example 80.00.
                entity.Property(e => e.TarifRef).HasPrecision(18, 2);
                entity.Property(e => e.TauxRemboursement).HasPrecision(5, 2);

                // History
                entity.Property(e => e.ChangeHistory)
                    .HasColumnType(_useNpgsql ? "text" : "nvarchar(max)");

                // All four references use Restrict, so a DCI, form, maker or brand name still used
                // by a medicine cannot be deleted. Fabricant and NomMarque are explicitly
                // optional, while DCI and Forme take their required state from their key types.
                entity.HasOne(e => e.DCI).WithMany().HasForeignKey(e => e.DCIId).OnDelete(DeleteBehavior.Restrict);
                // HasOne<T>() without a lambda declares a relation with no navigation property on
                // the medicine; only the key column is mapped.
                entity.HasOne<Forme>().WithMany().HasForeignKey(e => e.FormeId).OnDelete(DeleteBehavior.Restrict);
                entity.HasOne(e => e.Fabricant).WithMany().HasForeignKey(e => e.FabricantId).IsRequired(false).OnDelete(DeleteBehavior.Restrict);
                entity.HasOne<NomMarque>().WithMany().HasForeignKey(e => e.NomMarqueId).IsRequired(false).OnDelete(DeleteBehavior.Restrict);

                
            });

            modelBuilder.Entity<ParapharmacieSet>(entity =>
            {
                entity.ToTable("Parapharmacies");
                // Both references are optional and restricted, so a form or category still used by
                // a product cannot be deleted.
                entity.HasOne<Forme>().WithMany().HasForeignKey(e => e.FormeId).IsRequired(false).OnDelete(DeleteBehavior.Restrict);
                entity.HasOne(e => e.Categorie).WithMany().HasForeignKey(e => e.CategorieId).IsRequired(false).OnDelete(DeleteBehavior.Restrict);
                entity.HasIndex(e => e.CategorieId);

                // Attribute values have no back navigation, and deleting a parapharmacie product
                // deletes its attribute value rows.
                entity.HasMany(e => e.AttributValeurs)
                    .WithOne()
                    .HasForeignKey(v => v.ParapharmacieId)
                    .OnDelete(DeleteBehavior.Cascade);
                

            });

            modelBuilder.Entity<IngredientPreparationSet>(entity =>
            {
                entity.ToTable("IngredientPreparations");

                // An ingredient may have no maker; a maker that is still referenced cannot be
                // deleted.
                entity.HasOne(i => i.FabricantNav)
                    .WithMany()
                    .HasForeignKey(i => i.FabricantId)
                    .IsRequired(false)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            ConfigureSyncMirrorEntities(modelBuilder);

            modelBuilder.Entity<EntreeSet>(entity =>
            {
                // Entry types share one table, and EF Core fills the string EntreeType column from
                // each row's entity type so it can materialise the right subclass when reading.
                entity.HasDiscriminator<string>("EntreeType");


                // The trigger is declared so that the SQL Server provider saves to this table
                // without a plain OUTPUT clause.
                entity.ToTable(t => t.HasTrigger("trg_EntreeSet_To_OperationsAndBalances"));

                // There are three separate references to employees: the responsible employee, the
                // creator and the last modifier. Each uses Restrict, so an employee linked to
                // entries cannot be deleted.
                entity.HasOne(e => e.EmployeSet)
                    .WithMany()
                    .HasForeignKey(e => e.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(e => e.CreatedByEmploye)
                    .WithMany()
                    .HasForeignKey(e => e.CreatedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(e => e.LastModifiedByEmploye)
                    .WithMany()
                    .HasForeignKey(e => e.LastModifiedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                // Allows one entry per portal transfer: a duplicate non-null TransfertPortailId is
                // rejected at insert, while local entries without one are unaffected.
                entity.HasIndex(e => e.TransfertPortailId)
                    .IsUnique()
                    .HasFilter(_useNpgsql ? "\"TransfertPortailId\" IS NOT NULL" : "[TransfertPortailId] IS NOT NULL")
                    .HasDatabaseName("IX_EntreeSet_TransfertPortailId");

                // DateCloture is never written by EF Core, neither on insert nor on update, so a
                // value set on the C# property is not saved.
                entity.Property(e => e.DateCloture).Metadata.SetBeforeSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
                entity.Property(e => e.DateCloture).Metadata.SetAfterSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);
              
            });

            modelBuilder.Entity<EntreeFournisseurSet>(entity =>
            {

                // Restrict keeps a supplier deletion from removing purchase entries; the
                // supplier's EntreeFournisseurs collection is the inverse side.
                entity.HasOne(e => e.Fournisseur)
                   .WithMany(f => f.EntreeFournisseurs)
                   .HasForeignKey(e => e.FournisseurId)
                   .OnDelete(DeleteBehavior.Restrict);

            });
            modelBuilder.Entity<EntreesEchangeRecuSet>(entity =>
            {

                // A partner pharmacy that still has received exchanges cannot be deleted;
                // EntreesEchangeRecuSets is the inverse collection.
                entity.HasOne(e => e.PharmaciePartenaireSet)
                   .WithMany(f => f.EntreesEchangeRecuSets)
                   .HasForeignKey(e => e.PharmaciePartenaireId)
                   .OnDelete(DeleteBehavior.Restrict);

            });
            modelBuilder.Entity<EntreeAvoirSet>(entity =>
            {
                
                // A supplier that still has credit notes cannot be deleted; EntreeAvoirSets is the
                // inverse collection.
                entity.HasOne(e => e.Fournisseur)
                   .WithMany(f => f.EntreeAvoirSets)
                   .HasForeignKey(e => e.FournisseurId)
                   .OnDelete(DeleteBehavior.Restrict);
                // Colonnes propres à l'avoir dans la table partagée des entrées
                entity.Property(e => e.FournisseurId).HasColumnName("Avoir_FournisseurId");
                // Numero, Echeance and TotalNetFacture also get Avoir_-prefixed columns, so an
                // avoir row stores them in its own columns of the shared table rather than in
                // same-named columns of other entry types.
                entity.Property(e => e.Numero).HasColumnName("Avoir_Numero");
                entity.Property(e => e.Echeance).HasColumnName("Avoir_Echeance");
                entity.Property(e => e.TotalNetFacture).HasColumnName("Avoir_TotalNetFacture");
            });

            modelBuilder.Entity<PaiementFournisseurSet>(entity =>
            {
                // The trigger declaration keeps the SQL Server provider from using a plain OUTPUT
                // clause on this table.
                entity.ToTable(tb => tb.HasTrigger("trg_UpdateFournisseur_On_PaiementChange"));
                // An employee who recorded supplier payments cannot be deleted.
                entity.HasOne(p => p.EmployeSet)
                      .WithMany()
                      .HasForeignKey(p => p.EmployeSetId)
                      .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LigneEntreeSet>(entity =>
            {
                // No delete behaviour is set, so EF Core's default applies: cascade if ProduitId
                // is required, client-side nulling if it is optional.
                entity.HasOne(e => e.Produit)
                      .WithMany(p => p.LigneEntrees)
                      .HasForeignKey(l => l.ProduitId);
                // Generated values are read back without an OUTPUT clause, which SQL Server
                // requires when the table has triggers.
                entity.ToTable(tb => tb.UseSqlOutputClause(false));

                // Renomme DateCreation SQL → CreatedAt C#
                entity.Property(e => e.CreatedAt).HasColumnName("DateCreation");
                // LastModifiedAt likewise keeps the column name DateLastModification.
                entity.Property(e => e.LastModifiedAt).HasColumnName("DateLastModification");

                // The audit references to employees use Restrict, so an employee who created or
                // modified entry lines cannot be deleted.
                entity.HasOne(e => e.CreatedByEmploye)
                    .WithMany()
                    .HasForeignKey(e => e.CreatedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(e => e.LastModifiedByEmploye)
                    .WithMany()
                    .HasForeignKey(e => e.LastModifiedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                // Filtre : n'indexe que les codes-barres non vides (un produit sans barcode
                // peut avoir plusieurs lignes d'entrée avec CodeBarre = '').
                entity.HasIndex(e => e.CodeBarre)
                    .IsUnique()
                    .HasFilter("\"CodeBarre\" <> ''");
            });

            modelBuilder.Entity<SortieBase>(entity =>
            {
                // Set on the base type, so saves for every sortie type read generated values
                // without an OUTPUT clause.
                entity.ToTable(tb => tb.UseSqlOutputClause(false));

                // The responsible, creator and modifier employees are all restricted, so an
                // employee referenced by any sortie cannot be deleted.
                entity.HasOne(s => s.EmployeSet)
                    .WithMany()
                    .HasForeignKey(s => s.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(s => s.CreatedByEmploye)
                    .WithMany()
                    .HasForeignKey(s => s.CreatedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(s => s.LastModifiedByEmploye)
                    .WithMany()
                    .HasForeignKey(s => s.LastModifiedBy)
                    .OnDelete(DeleteBehavior.Restrict);


                // Allows one sortie per portal transfer; sorties without a TransfertPortailId are
                // not constrained.
                entity.HasIndex(s => s.TransfertPortailId)
                    .IsUnique()
                    .HasFilter(_useNpgsql
                        ? "\"TransfertPortailId\" IS NOT NULL"
                        : "[TransfertPortailId] IS NOT NULL")
                    .HasDatabaseName("IX_Sorties_TransfertPortailId");

                // The length is bounded by CleOperationVente.LongueurMax, so the database rejects
                // a longer key on save.
                entity.Property(s => s.OperationId)
                    .HasMaxLength(CleOperationVente.LongueurMax);

                // Empêche EF Core d'inclure cette colonne dans les UPDATE.
                entity.Property(s => s.OperationId)
                    .Metadata.SetAfterSaveBehavior(
                        Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);

                // A given OperationId can be saved only once: a second sortie carrying the same
                // non-null key fails at insert with a unique violation, and sorties without one
                // are not constrained. Because the column is excluded from updates, the key set at
                // insert stays fixed.
                entity.HasIndex(s => s.OperationId)
                    .IsUnique()
                    .HasFilter(_useNpgsql
                        ? "\"OperationId\" IS NOT NULL"
                        : "[OperationId] IS NOT NULL")
                    .HasDatabaseName("IX_Sorties_OperationId");
            });

            // Declares the sortie hierarchy: three sale types derive from SortieVenteSetBase and
            // the others derive directly from SortieBase, so all of them share the SortieBase
            // mapping above.
            modelBuilder.Entity<SortieVenteLibreSet>().HasBaseType<SortieVenteSetBase>();
            modelBuilder.Entity<SortieVenteChifaSet>().HasBaseType<SortieVenteSetBase>();
            modelBuilder.Entity<SortieEchangeEnvoyeSet>().HasBaseType<SortieBase>();
            modelBuilder.Entity<SortieInventaireSet>().HasBaseType<SortieBase>();
            modelBuilder.Entity<SortieProduitsAbimesSet>().HasBaseType<SortieBase>();
            modelBuilder.Entity<SortieProduitsPerimesSet>().HasBaseType<SortieBase>();
            modelBuilder.Entity<Preparation>().HasBaseType<SortieVenteSetBase>();

            modelBuilder.Entity<LigneSortieSet>(entity =>
            {
                // Lines are deleted with their sortie, but an entry line that sortie lines still
                // consume cannot be deleted.
                entity.HasOne(l => l.Sortie)
                      .WithMany(s => s.LigneSortieSets)
                      .HasForeignKey(l => l.SortieId)
                      .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(l => l.LigneEntreesSet)
                      .WithMany(le => le.LigneSortieSets)
                      .HasForeignKey(l => l.LigneEntreesId)
                      .OnDelete(DeleteBehavior.Restrict);

                // TypeBonus is stored as the enum member name, up to 20 characters, so renaming a
                // member leaves existing rows that no longer match any member.
                entity.Property(e => e.TypeBonus)
                      .HasConversion<string>()
                      .HasMaxLength(20);

                // The bonus value keeps six decimals, like the quantities.
                entity.Property(e => e.ValeurBonus)
                      .HasPrecision(18, 6);

                entity.ToTable(tb => tb.UseSqlOutputClause(false));
            });

            // Both line subtypes inherit the LigneSortieSet mapping, including the relations and
            // the OUTPUT setting above.
            modelBuilder.Entity<LigneSortieLibreSet>().HasBaseType<LigneSortieSet>();
            modelBuilder.Entity<LigneSortieChifaSet>().HasBaseType<LigneSortieSet>();

            modelBuilder.Entity<LigneAvoirSet>(entity =>
            {
                // The foreign key is named as the string LigneEntreeSetId, which EF Core creates
                // as a shadow property if the class has no property of that name. Entry lines
                // referenced by avoir lines cannot be deleted.
                entity.HasOne(l =>l.LigneEntreeSet)
                      
                    .WithMany(l => l.LigneAvoirSets) // Relation explicitée vers la propriété d'entrée
                    .HasForeignKey( "LigneEntreeSetId")
                    .OnDelete(DeleteBehavior.Restrict);

                 
                // Navigation non mappée : les mouvements de stock des avoirs ne passent pas par EF Core.
                entity.Ignore(l => l.StockTransactions);
                // As with the other line tables, generated values are read back without an OUTPUT
                // clause.
                entity.ToTable(tb => tb.UseSqlOutputClause(false));
            });

            modelBuilder.Entity<StockTransaction>(entity =>
            {
                // All three references use NoAction, so EF Core neither cascades nor nulls these
                // keys in the database, and the foreign key constraint rejects deleting a line
                // that a stock transaction still references.
                entity.HasOne(t => t.LigneEntreeSet)
                      .WithMany(le => le.StockTransactions)
                      .HasForeignKey(t => t.LigneEntreeId)
                      .OnDelete(DeleteBehavior.NoAction);

                entity.HasOne(t => t.LigneSortieSet)
                      .WithMany(ls => ls.StockTransactions)
                      .HasForeignKey(t => t.LigneSortieId)
                      .OnDelete(DeleteBehavior.NoAction);

                // Avoir lines expose no transaction collection, which matches the ignored
                // StockTransactions navigation on LigneAvoirSet.
                entity.HasOne(t => t.LigneAvoirSet)
                      .WithMany()
                      .HasForeignKey(t => t.LigneAvoirId)
                      .OnDelete(DeleteBehavior.NoAction);
            });

            modelBuilder.Entity<OperationCaisseSet>(entity =>
            {
                // The trigger is declared so that the SQL Server provider does not use a plain
                // OUTPUT clause for cash operations.
                entity.ToTable(t => t.HasTrigger("trg_UpdateClientAndSession_On_OperationCaisseChange"));
                entity.HasOne(o => o.SessionSet)
                    .WithMany()
                    .HasForeignKey(o => o.SessionSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                // SortieId is named as a string and is the same key used by the
                // OperationCaisseSets collections on the sale types below; deleting a sortie
                // deletes its cash operations.
                entity.HasOne(o => o.Sortie)
                    .WithMany()
                    .HasForeignKey("SortieId")
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(o => o.EmployeSet)
                    .WithMany()
                    .HasForeignKey(o => o.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                // The date comes from the database at insert when left at its default; the final
                // PostgreSQL pass is not needed here because now() is chosen directly.
                entity.Property(o => o.Date)
                    .HasDefaultValueSql(_useNpgsql ? "now()" : "GETDATE()")
                    .ValueGeneratedOnAdd();

                // A cancelling operation points through OperationAnnuleeId to the operation it
                // cancels. Deleting the cancelled operation also deletes its cancellations; for
                // example, deleting operation 42 removes operation 57 if 57 has OperationAnnuleeId
                // = 42.
                entity.HasOne(o => o.OperationAnnulee)
                    .WithMany(o => o.Annulations)
                    .HasForeignKey(o => o.OperationAnnuleeId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Index unique filtré : une opération ne peut être annulée qu'une fois
                entity.HasIndex(o => o.OperationAnnuleeId)
                    .IsUnique()
                    .HasFilter(_useNpgsql
                        ? "\"OperationAnnuleeId\" IS NOT NULL"
                        : "[OperationAnnuleeId] IS NOT NULL")
                    .HasDatabaseName("IX_OperationCaisseSet_OperationAnnuleeId");
            });

            modelBuilder.Entity<OuvertureTiroirCaisseSet>(entity =>
            {
                // A drawer opening needs a session and an employee, and neither can be deleted
                // while openings reference them.
                entity.HasOne(o => o.SessionSet)
                    .WithMany()
                    .HasForeignKey(o => o.SessionSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(o => o.EmployeSet)
                    .WithMany()
                    .HasForeignKey(o => o.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(o => o.CreatedByEmploye)
                    .WithMany()
                    .HasForeignKey(o => o.CreatedBy)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(o => o.LastModifiedByEmploye)
                    .WithMany()
                    .HasForeignKey(o => o.LastModifiedBy)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LigneServiceVenteLibreSet>(entity =>
            {
                // Service lines are deleted with their free sale, while a pharmacy service that is
                // still billed cannot be deleted.
                entity.HasOne(l => l.SortieVenteLibre)
                     .WithMany(s => s.LigneServices)
                     .HasForeignKey(l => l.SortieVenteLibreSetId)
                     .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(l => l.ServicePharmacie)
                      .WithMany()
                      .HasForeignKey(l => l.ServicePharmacieSetId)
                      .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LigneServicePreparationSet>(entity =>
            {
                // Same rule as for free sales: lines go with their preparation, and the service is
                // restricted.
                entity.HasOne(l => l.Preparation)
                     .WithMany(p => p.LigneServices)
                     .HasForeignKey(l => l.PreparationId)
                     .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(l => l.ServicePharmacie)
                      .WithMany()
                      .HasForeignKey(l => l.ServicePharmacieSetId)
                      .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LignePreparationVenteSet>(entity =>
            {
                // Preparation lines are deleted with the sale, but a preparation that is still
                // sold on a line cannot be deleted.
                entity.HasOne(l => l.SortieVenteLibre)
                      .WithMany(s => s.LignesPreparation)
                      .HasForeignKey(l => l.SortieVenteLibreSetId)
                      .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(l => l.Preparation)
                      .WithMany()
                      .HasForeignKey(l => l.PreparationId)
                      .OnDelete(DeleteBehavior.Restrict);
            });

            // A named index on ClientSetId for looking up cash operations by client.
            modelBuilder.Entity<OperationCaisseSet>()
                .HasIndex(o => o.ClientSetId)
                .HasDatabaseName("IX_OperationCaisse_ClientSetId");

            if (!_useNpgsql)
            {
                // On SQL Server, HasIndex on the same ClientSetId property returns the index
                // declared just above, so the include list is added to it. Reads of Montant and
                // TypeOperationCaisse by client can then be served from the index alone;
                // PostgreSQL keeps a plain index.
                SqlServerIndexBuilderExtensions.IncludeProperties(modelBuilder.Entity<OperationCaisseSet>()
                    .HasIndex(o => o.ClientSetId), o => new { o.Montant, o.TypeOperationCaisse });
            }

            // The index key is NSS only; Solde becomes an included column on SQL Server in the
            // next block.
            modelBuilder.Entity<ClientSet>()
                .HasIndex(c => c.NSS)
                .HasDatabaseName("IX_Clients_NSS_Solde");

            if (!_useNpgsql)
            {
                SqlServerIndexBuilderExtensions.IncludeProperties(modelBuilder.Entity<ClientSet>()
                    .HasIndex(c => c.NSS), c => new { c.Solde });
            }

            // NinHash is stored in a 64-character column.
            modelBuilder.Entity<ClientSet>()
                .Property(c => c.NinHash)
                .HasMaxLength(64);

            // Two clients cannot share a non-null NinHash, while any number of clients may have
            // none.
            modelBuilder.Entity<ClientSet>()
                .HasIndex(c => c.NinHash)
                .IsUnique()
                .HasFilter(_useNpgsql
                    ? "\"NinHash\" IS NOT NULL"
                    : "[NinHash] IS NOT NULL")
                .HasDatabaseName("UX_Clients_NinHash");



            modelBuilder.Entity<SortieVenteChifaSet>(entity =>
            {
                // Each sale type maps these properties to the same fixed column names, so in the
                // shared table Versement, MontantTPE, SessionSetId and ClientSetId each occupy one
                // column, whatever the sale type of a row.
                entity.Property(s => s.Versement).HasColumnName("Versement");
                entity.Property(s => s.MontantTPE).HasColumnName("MontantTPE");
                entity.Property(s => s.SessionSetId).HasColumnName("SessionSetId");
                entity.Property(s => s.ClientSetId).HasColumnName("ClientSetId");

                entity.HasOne(s => s.SessionSet).WithMany().HasForeignKey(s => s.SessionSetId);
                // Cash operations link to the sale through the SortieId key that
                // OperationCaisseSet.Sortie also uses.
                entity.HasMany(s => s.OperationCaisseSets).WithOne().HasForeignKey("SortieId");
            });

            // Same mapping as the Chifa sale, kept identical so that all three sale types read and
            // write the same columns.
            modelBuilder.Entity<SortieVenteLibreSet>(entity =>
            {
                entity.Property(s => s.Versement).HasColumnName("Versement");
                entity.Property(s => s.MontantTPE).HasColumnName("MontantTPE");
                entity.Property(s => s.SessionSetId).HasColumnName("SessionSetId");
                entity.Property(s => s.ClientSetId).HasColumnName("ClientSetId");

                entity.HasOne(s => s.SessionSet).WithMany().HasForeignKey(s => s.SessionSetId);
                entity.HasMany(s => s.OperationCaisseSets).WithOne().HasForeignKey("SortieId");
            });

            // Preparations repeat the same column names and relations as the two other sale types.
            modelBuilder.Entity<Preparation>(entity =>
            {
                entity.Property(s => s.Versement).HasColumnName("Versement");
                entity.Property(s => s.MontantTPE).HasColumnName("MontantTPE");
                entity.Property(s => s.SessionSetId).HasColumnName("SessionSetId");
                entity.Property(s => s.ClientSetId).HasColumnName("ClientSetId");

                entity.HasOne(s => s.SessionSet).WithMany().HasForeignKey(s => s.SessionSetId);
                entity.HasMany(s => s.OperationCaisseSets).WithOne().HasForeignKey("SortieId");
            });

            modelBuilder.Entity<SortieInventaireSet>(entity =>
            {
                // The property is InventaireSetId but the column is InventairesSetId; an inventory
                // that still has sorties cannot be deleted.
                entity.Property(s => s.InventaireSetId).HasColumnName("InventairesSetId");
                entity.HasOne(s => s.InventairesSet).WithMany().HasForeignKey(s => s.InventaireSetId).OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<SessionSet>(entity =>
            {
                // Trigger déclaré pour que EF Core tienne compte du trigger de la table SessionSet.
                entity.ToTable(t => t.HasTrigger("trg_SessionSet_CalculateDifference"));

                // Each session needs a poste, and deleting a poste deletes its sessions. A session
                // that still has sorties or entries cannot be deleted.
                entity.HasOne(s => s.PosteSet)
                    .WithMany(p => p.Sessions)
                    .HasForeignKey(s => s.PosteSetId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();  // Binding direct au PosteSet depuis SessionSet

                entity.HasMany(s => s.Sorties)
                    .WithOne(ss => ss.SessionSet)
                    .HasForeignKey(ss => ss.SessionSetId)
                    .OnDelete(DeleteBehavior.Restrict);
                entity.HasMany(s => s.Entrees)
                .WithOne(ss => ss.SessionSet)
                .HasForeignKey(ss => ss.SessionSetId)
                .OnDelete(DeleteBehavior.Restrict);

            });

            modelBuilder.Entity<InventairesSet>(entity =>
            {
                // An employee who ran inventories cannot be deleted.
                entity.HasOne(i => i.EmployeSet)
                    .WithMany()
                    .HasForeignKey(i => i.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LigneInventaireSet>(entity =>
            {
                // Inventory lines point to an entry line, and Restrict keeps that line from being
                // deleted.
                entity.HasOne(l => l.LigneEntreeSet)
                    .WithMany()
                    .HasForeignKey(l => l.LigneEntreeSetId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<AjustementStockSet>(entity =>
            {
                // Adjustments restrict deletion of the entry line, depot and employee they
                // reference.
                entity.HasOne(a => a.LigneEntreeSet)
                    .WithMany()
                    .HasForeignKey(a => a.LigneEntreeSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(a => a.DepotSet)
                    .WithMany()
                    .HasForeignKey(a => a.DepotSetId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(a => a.EmployeSet)
                    .WithMany()
                    .HasForeignKey(a => a.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);
                // The before, after and difference quantities use 18,6 like inventory lines, for
                // example QteAvant 5, QteApres 3.5 and QteDiff -1.5.
                entity.Property(e => e.QteAvant)
                    .HasPrecision(18, 6);

                entity.Property(e => e.QteApres)
                    .HasPrecision(18, 6);

                entity.Property(e => e.QteDiff)
                    .HasPrecision(18, 6);
            });

            modelBuilder.Entity<TransfertInterdepotSet>(entity =>
            {
                // Source and destination are two separate references to depots, and neither depot
                // can be deleted while a transfer uses it; the transfer's lines are deleted with
                // the transfer.
                entity.HasOne(t => t.DepotSource)
                    .WithMany()
                    .HasForeignKey(t => t.DepotSourceId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasOne(t => t.DepotDestination)
                    .WithMany()
                    .HasForeignKey(t => t.DepotDestinationId)
                    .OnDelete(DeleteBehavior.Restrict);

                entity.HasMany(t => t.Lignes)
                    .WithOne(l => l.TransfertInterdepotSet)
                    .HasForeignKey(l => l.TransfertInterdepotSetId)
                    .OnDelete(DeleteBehavior.Cascade);

                entity.HasOne(t => t.EmployeSet)
                    .WithMany()
                    .HasForeignKey(t => t.EmployeSetId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<LigneTransfertInterdepotSet>(entity =>
            {
                // An entry line moved by a transfer line cannot be deleted.
                entity.HasOne(l => l.LigneEntreeSet)
                    .WithMany()
                    .HasForeignKey(l => l.LigneEntreeSetId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<FactureVenteSet>(entity =>
            {
                // One invoice per free sale: WithOne makes the relation one-to-one, and the unique
                // index on SortieVenteLibreId enforces it in the database.
                entity.HasOne(f => f.SortieVenteLibre)
                      .WithOne()
                      .HasForeignKey<FactureVenteSet>(f => f.SortieVenteLibreId)
                      .OnDelete(DeleteBehavior.Restrict);

                // Deleting a client keeps its invoices and clears their ClientSetId.
                entity.HasOne(f => f.ClientSet)
                      .WithMany()
                      .HasForeignKey(f => f.ClientSetId)
                      .OnDelete(DeleteBehavior.SetNull);

                entity.HasOne(f => f.Employe)
                      .WithMany()
                      .HasForeignKey(f => f.EmployeId)
                      .OnDelete(DeleteBehavior.Restrict);

                entity.HasIndex(f => f.SortieVenteLibreId).IsUnique();
                // Invoice numbers are unique across all invoices.
                entity.HasIndex(f => f.NumeroFacture).IsUnique();

                // ModeReglement is stored as the enum member name, up to 20 characters.
                entity.Property(f => f.ModeReglement)
                      .HasConversion<string>()
                      .HasMaxLength(20);
            });

            // ---- GPS ----

            modelBuilder.Entity<WilayaSet>().Property(d => d.Id).ValueGeneratedNever();
            modelBuilder.Entity<WilayaSet>(entity =>
            {
                // Wilaya Ids are supplied by the caller, as set just above; deleting a wilaya
                // deletes its dairas.
                entity.HasMany(w => w.DairaSets)
                    .WithOne(d => d.Wilaya)
                    .HasForeignKey(d => d.WilayaId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // ---- DalvoNo.Central — tables/vues serveur central ----
            ConfigureCentraleEntities(modelBuilder, _useNpgsql);

            // ---------------------- DalvoNo.Models.Statistiques   ----------------
            ConfigureStatistiquesEntities(modelBuilder, _useNpgsql);

            // ---- PostgreSQL : conversion GETDATE() → now() ----
            if (_useNpgsql)
            {
                // Scans every property of every entity type, including those configured by the
                // helper methods above.
                foreach (var prop in modelBuilder.Model.GetEntityTypes()
                    .SelectMany(t => t.GetProperties()))
                {
                    var sql = prop.GetDefaultValueSql();
                    // Spaces are removed before a case-insensitive compare, so 'getdate( )' and
                    // 'GETDATE()' both match, while 'GETDATE()+1' does not and stays unchanged.
                    if (!string.IsNullOrWhiteSpace(sql) &&
                        sql.Replace(" ", "").Equals("GETDATE()", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the default SQL text changes; the value generation and other
                        // settings of the property are left as they were.
                        prop.SetDefaultValueSql("now()");
                    }
                }
            }

            // The base implementation runs after all of the configuration above.
            base.OnModelCreating(modelBuilder);

        }
    }
}
