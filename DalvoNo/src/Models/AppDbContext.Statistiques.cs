/*
 * Builds the Entity Framework Core model for the statistics warehouse and for the application's
 * side tables. The warehouse part covers date, product and supplier dimensions, sales and purchase
 * facts, daily and analytical aggregates, and queues of sorties or entries to recompute. The side
 * tables cover Telegram, push, exchange and shop outboxes, notification rules, sales blocks,
 * alerts and tasks. The single static method takes the ModelBuilder and a flag saying whether the
 * provider is Npgsql. That flag chooses now() or GETDATE() as the SQL default for creation
 * timestamps, and it adds covering INCLUDE columns only when the provider is not Npgsql. Many
 * tables carry unique indexes on natural keys or operation ids, so a second insert of the same
 * logical row fails in the database instead of creating a duplicate.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Models
{
    public partial class AppDbContext : DbContext
    {
        /// <summary>
        /// Configure les entités de l'entrepôt statistique et les tables annexes
        /// (notifications, échanges, boutique, blocages, alertes, tâches).
        /// Les valeurs par défaut SQL et l'index couvrant des ventes dépendent du SGBD.
        /// </summary>
        private static void ConfigureStatistiquesEntities(ModelBuilder modelBuilder, bool useNpgsql)
        {
            // Date dimension keyed by DateKey, the same key the fact and aggregate tables below
            // index on to filter by period.
            modelBuilder.Entity<DimDate>(entity =>
            {
                entity.ToTable("DimDate");
                entity.HasKey(e => e.DateKey);
                entity.Property(e => e.Libelle).HasMaxLength(200);
                entity.Property(e => e.JourFeerie).HasMaxLength(100);
            });

            // One sales fact row per sortie line; the aggregates below summarise these rows by day
            // and by analysis axes.
            modelBuilder.Entity<FaitVentes>(entity =>
            {
                entity.ToTable("FaitVentes");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Canal).HasMaxLength(20);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.Property(e => e.Organisme).HasMaxLength(10);
                entity.Property(e => e.OrigineDocument).HasMaxLength(10);
                // Precision 18 with scale 4 keeps four decimals and up to fourteen integer digits,
                // so the largest storable value is 99,999,999,999,999.9999; a value with more
                // decimals is rounded or rejected by the database.
                entity.Property(e => e.Quantite).HasPrecision(18, 4);
                entity.Property(e => e.Unites).HasPrecision(18, 4);
                entity.Property(e => e.TauxTva).HasPrecision(18, 4);
                entity.Property(e => e.QuantiteUg).HasPrecision(18, 4);
                // Not unique, because one sortie has several lines and therefore several facts,
                // each kept unique by the index that follows.
                entity.HasIndex(e => e.SortieId).HasDatabaseName("IX_FaitVentes_SortieId");
                // Une ligne de sortie ne produit qu'un seul fait.
                entity.HasIndex(e => e.LigneSortieId).IsUnique().HasDatabaseName("UX_FaitVentes_LigneSortieId");
                // The builder is kept in a variable so the provider-specific INCLUDE columns can
                // be attached to this same index just below.
                var dateKeyIndex = entity.HasIndex(e => e.DateKey).HasDatabaseName("IX_FaitVentes_DateKey");
                // Colonnes incluses (index couvrant) : uniquement sous SQL Server.
                if (!useNpgsql)
                {
                    // With these included columns, a query over a DateKey range that reads only
                    // employee, channel, category, net amount, cost and margin is answered from
                    // the index alone. Under Npgsql the index stays a plain index on DateKey.
                    SqlServerIndexBuilderExtensions.IncludeProperties(dateKeyIndex,
                        e => new { e.EmployeId, e.Canal, e.CategorieProduit, e.MontantNet, e.CoutAchat, e.Marge });
                }
                // Le tableau des ventes filtre par employé sur une période.
                entity.HasIndex(e => new { e.EmployeId, e.DateKey }).HasDatabaseName("IX_FaitVentes_Employe_DateKey");
                // L'affichage des colonnes structurantes joint sur le produit.
                entity.HasIndex(e => e.ProduitId).HasDatabaseName("IX_FaitVentes_ProduitId");
            });

            // Daily sales aggregate; the unique natural key allows at most one row per day,
            // channel and product category, so a recompute must update the existing row rather
            // than add a second one.
            modelBuilder.Entity<AggVentesJour>(entity =>
            {
                entity.ToTable("AggVentesJour");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Canal).HasMaxLength(20);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.HasIndex(e => new { e.DateKey, e.Canal, e.CategorieProduit })
                    .IsUnique().HasDatabaseName("UX_AggVentesJour_Naturel");
            });

            // Finer aggregate with one row per combination of day, channel, organisme, product
            // category and document origin, as enforced by the unique index below.
            modelBuilder.Entity<AggVentesAnalyse>(entity =>
            {
                entity.ToTable("AggVentesAnalyse");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.QuantiteUg).HasPrecision(18, 4);
                entity.Property(e => e.Canal).HasMaxLength(20);
                entity.Property(e => e.Organisme).HasMaxLength(10);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.Property(e => e.OrigineDocument).HasMaxLength(10);
                entity.HasIndex(e => new
                {
                    e.DateKey,
                    e.Canal,
                    e.Organisme,
                    e.CategorieProduit,
                    e.OrigineDocument
                }).IsUnique().HasDatabaseName("UX_AggVentesAnalyse_Naturel");
            });

            // Same axes as AggVentesAnalyse plus FournisseurId in the unique key, so each supplier
            // gets its own row for a given day and axis combination.
            modelBuilder.Entity<AggVentesFournisseur>(entity =>
            {
                entity.ToTable("AggVentesFournisseur");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.QuantiteUg).HasPrecision(18, 4);
                entity.Property(e => e.Canal).HasMaxLength(20);
                entity.Property(e => e.Organisme).HasMaxLength(10);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.Property(e => e.OrigineDocument).HasMaxLength(10);
                entity.HasIndex(e => new
                {
                    e.DateKey,
                    e.FournisseurId,
                    e.Canal,
                    e.Organisme,
                    e.CategorieProduit,
                    e.OrigineDocument
                }).IsUnique().HasDatabaseName("UX_AggVentesFournisseur_Naturel");
            });

            // Per-employee performance aggregate, unique per day, employee, category and channel.
            modelBuilder.Entity<AggPerfEmploye>(entity =>
            {
                entity.ToTable("AggPerfEmploye");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Canal).HasMaxLength(20);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                // The unique key leads with DateKey, which does not help lookups by employee; the
                // second index below leads with EmployeId for that access path.
                entity.HasIndex(e => new { e.DateKey, e.EmployeId, e.CategorieProduit, e.Canal })
                    .IsUnique().HasDatabaseName("UX_AggPerfEmploye_Naturel");
                // Le tableau de performance sélectionne une liste d'employés sur une période.
                entity.HasIndex(e => new { e.EmployeId, e.DateKey }).HasDatabaseName("IX_AggPerfEmploye_Employe_DateKey");
            });

            // Log of operations received from mobile clients; the unique OperationId makes a
            // replay of the same operation fail on insert instead of being recorded twice.
            modelBuilder.Entity<MobileOperationLog>(entity =>
            {
                entity.ToTable("MobileOperationLogs");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.OperationId).HasMaxLength(64).IsRequired();
                entity.Property(e => e.Methode).HasMaxLength(60).IsRequired();
                entity.HasIndex(e => e.OperationId).IsUnique().HasDatabaseName("IX_MobileOperationLogs_OperationId");
                // EF omits CreeLe from the INSERT when it holds the CLR default value, and the
                // database then fills it with its current time. The other CreeLe and EnqueuedAt
                // defaults below follow the same rule.
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
            });

            // Telegram message outbox; the index on EnvoyeLe serves queries that filter or order
            // rows by their send time.
            modelBuilder.Entity<NotificationTelegramOutboxSet>(entity =>
            {
                entity.ToTable("NotificationTelegramOutbox");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.ChatIdCible).HasMaxLength(64).IsRequired();
                entity.Property(e => e.Reponse).HasMaxLength(300);
                entity.Property(e => e.Regle).HasMaxLength(64);
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.EnvoyeLe).HasDatabaseName("IX_NotificationTelegramOutbox_EnvoyeLe");
            });

            // The string Cle is itself the primary key, so inserting an existing key fails. The
            // index on CreeLe lets keys be found by creation date.
            modelBuilder.Entity<NotificationTelegramCleSet>(entity =>
            {
                entity.ToTable("NotificationTelegramCles");
                entity.HasKey(e => e.Cle);
                entity.Property(e => e.Cle).HasMaxLength(120).IsRequired();
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.CreeLe).HasDatabaseName("IX_NotificationTelegramCles_CreeLe");
            });

            // Digest des notifications Telegram par type et par chat cible.
            modelBuilder.Entity<NotificationTelegramDigestSet>(entity =>
            {
                // Digest entries are stored per Type and target chat, with an EnvoyeLe index like
                // the other outboxes.
                entity.ToTable("NotificationTelegramDigest");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Type).HasMaxLength(60).IsRequired();
                entity.Property(e => e.ChatIdCible).HasMaxLength(64).IsRequired();
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.EnvoyeLe).HasDatabaseName("IX_NotificationTelegramDigest_EnvoyeLe");
            });

            // Push outbox; CleUnicite is required but has no unique index here, so this mapping
            // does not enforce its uniqueness.
            modelBuilder.Entity<NotificationPushOutboxSet>(entity =>
            {
                entity.ToTable("NotificationPushOutbox");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.TypeEvenement).HasMaxLength(60).IsRequired();
                entity.Property(e => e.CleUnicite).HasMaxLength(120).IsRequired();
                entity.Property(e => e.Reponse).HasMaxLength(300);
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.EnvoyeLe).HasDatabaseName("IX_NotificationPushOutbox_EnvoyeLe");
            });

            // Une ligne par type de règle de notification.
            modelBuilder.Entity<NotificationRegleSet>(entity =>
            {
                entity.ToTable("NotificationRegles");
                entity.HasKey(e => e.Id);
                // HasConversion<string> stores the value as text. For an enum this is the member
                // name, so renaming a member leaves existing rows holding a name that no longer
                // converts back.
                entity.Property(e => e.Type).HasConversion<string>().HasMaxLength(40).IsRequired();
                entity.Property(e => e.Periodicite).HasConversion<string>().HasMaxLength(20);
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                // Unique on Type, which is what guarantees a single rule per type stated above.
                entity.HasIndex(e => e.Type).IsUnique().HasDatabaseName("UX_NotificationRegles_Type");
            });

            // Cibles d'une règle de notification, supprimées avec leur règle.
            modelBuilder.Entity<NotificationRegleCibleSet>(entity =>
            {
                entity.ToTable("NotificationRegleCibles");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.TypeCible).HasConversion<string>().HasMaxLength(20).IsRequired();
                entity.Property(e => e.CleCible).HasMaxLength(60).IsRequired();
                entity.Property(e => e.Libelle).HasMaxLength(200);
                entity.Property(e => e.Motif).HasMaxLength(300);
                // Cascade delete means removing a NotificationRegleSet row also removes every
                // target row that points to it through NotificationRegleSetId.
                entity.HasOne(e => e.NotificationRegleSet)
                    .WithMany(r => r.Cibles)
                    .HasForeignKey(e => e.NotificationRegleSetId)
                    .OnDelete(DeleteBehavior.Cascade);
                // Not unique, so the same CleCible can appear more than once under one rule. The
                // index serves lookups of a rule's targets, optionally narrowed by key.
                entity.HasIndex(e => new { e.NotificationRegleSetId, e.CleCible }).HasDatabaseName("IX_NotificationRegleCibles_Regle_Cle");
            });

            // Boîte de sortie des messages d'échange inter-sites.
            modelBuilder.Entity<EchangeOutboxSet>(entity =>
            {
                entity.ToTable("EchangeOutbox");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.MotifRefus).HasMaxLength(500);
                entity.Property(e => e.Erreur).HasMaxLength(500);
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                // The TraiteLe index serves queries that filter or order messages by processing
                // time.
                entity.HasIndex(e => e.TraiteLe).HasDatabaseName("IX_EchangeOutbox_TraiteLe");
                // Au plus un message par OperationId.
                entity.HasIndex(e => e.OperationId).IsUnique().HasDatabaseName("IX_EchangeOutbox_OperationId");
            });

            // Boîte d'entrée des messages arrivés d'un site partenaire.
            modelBuilder.Entity<EchangeEntrantSet>(entity =>
            {
                entity.ToTable("EchangeEntrants");
                entity.HasKey(e => e.Id); // GUID assigné par l'expéditeur
                // EF never generates this key; the sender's GUID is stored as received, so the
                // same message arriving twice collides on the primary key.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.ExpediteurNom).HasMaxLength(200);
                entity.Property(e => e.Reference).HasMaxLength(100);
                entity.Property(e => e.MotifRefus).HasMaxLength(500);
                entity.HasIndex(e => e.StatutLocal).HasDatabaseName("IX_EchangeEntrants_StatutLocal");
            });

            // Registre local des partenariats avec d'autres sites.
            modelBuilder.Entity<PartenariatPortailSet>(entity =>
            {
                // Id is assigned by the application and never generated by EF.
                entity.ToTable("PartenariatsPortail");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.PartenaireNom).HasMaxLength(200);
                entity.Property(e => e.PartenaireAdresse).HasMaxLength(500);
                entity.Property(e => e.PartenaireTelephone).HasMaxLength(30);
                entity.Property(e => e.Statut).HasMaxLength(20);
            });

            // Produits exposés dans la vitrine de la boutique ; une ligne par produit.
            modelBuilder.Entity<VitrineProduitSet>(entity =>
            {
                entity.ToTable("VitrineProduits");
                // ProduitId is both the primary key and the foreign key to the product, so each
                // product has at most one showcase row. Deleting the product deletes that row
                // through the cascade.
                entity.HasKey(e => e.ProduitId);
                entity.Property(e => e.ProduitId).ValueGeneratedNever();
                entity.HasOne(e => e.Produit)
                    .WithOne()
                    .HasForeignKey<VitrineProduitSet>(e => e.ProduitId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Correspondances apprises lors de la lecture des factures d'achat.
            modelBuilder.Entity<ApprentissageFactureSet>(entity =>
            {
                entity.ToTable("ApprentissagesFacture");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Nature).HasMaxLength(20).IsRequired();
                entity.Property(e => e.Cle).HasMaxLength(500).IsRequired();
                entity.Property(e => e.Valeur).HasMaxLength(500).IsRequired();
                // This unique index has no explicit name, so EF applies its default naming. A
                // given Cle may map to several Valeur entries, but the exact quadruple of nature,
                // supplier, key and value is stored only once.
                entity.HasIndex(e => new { e.Nature, e.FournisseurId, e.Cle, e.Valeur }).IsUnique();
            });

            // Marge minimale d'un produit ; ligne absente = aucun plancher.
            modelBuilder.Entity<MargeMinimumProduitSet>(entity =>
            {
                entity.ToTable("MargesMinimumsProduits");
                entity.HasKey(e => e.ProduitId);
                entity.Property(e => e.ProduitId).ValueGeneratedNever();
                // Precision 9 with scale 4 allows values up to 99,999.9999 with four decimals.
                entity.Property(e => e.MargeMinimum).HasPrecision(9, 4);
                entity.HasOne(e => e.Produit)
                    .WithOne()
                    .HasForeignKey<MargeMinimumProduitSet>(e => e.ProduitId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Journal des événements d'une sortie.
            modelBuilder.Entity<SortieEvenementSet>(entity =>
            {
                entity.ToTable("SortieEvenements");
                entity.HasKey(e => e.Id);
                // Npgsql's identity-by-default column: the database generates the Id when the
                // insert gives none, yet an explicit Id is still accepted.
                entity.Property(e => e.Id).UseIdentityByDefaultColumn();
                entity.Property(e => e.Type).HasMaxLength(40).IsRequired();
                entity.Property(e => e.Champ).HasMaxLength(60);
                entity.Property(e => e.Produit).HasMaxLength(300);
                entity.Property(e => e.Lot).HasMaxLength(100);
                entity.Property(e => e.Nature).HasMaxLength(60);
                // Leading with SortieId and then Id lets a sortie's events be read already in Id
                // order without a separate sort.
                entity.HasIndex(e => new { e.SortieId, e.Id }).HasDatabaseName("IX_SortieEvenements_SortieId");
            });

            // Blocage de vente, porté soit par un produit, soit par une ligne d'entrée
            // (exactement une des deux cibles).
            modelBuilder.Entity<BlocageVenteSet>(entity =>
            {
                entity.ToTable("BlocagesVente", t =>
                {
                    // The two IS NULL tests are compared as booleans, so a row passes only when
                    // they differ. With ProduitId 5 and LigneEntreeId null, false differs from
                    // true and the row is accepted. When both are null or both are set, the two
                    // tests are equal and the row is rejected.
                    t.HasCheckConstraint("CK_BlocagesVente_UneCible", "(\"ProduitId\" IS NULL) <> (\"LigneEntreeId\" IS NULL)");
                });
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Seuil).HasPrecision(18, 6);
                entity.Property(e => e.Motif).HasMaxLength(500);
                // The filter leaves rows with a null ProduitId out of the index, so any number of
                // line-level blocks can coexist while at most one block exists per product. The
                // identifiers are double-quoted, which PostgreSQL accepts and SQL Server accepts
                // with QUOTED_IDENTIFIER on.
                entity.HasIndex(e => e.ProduitId)
                    .IsUnique()
                    .HasFilter("\"ProduitId\" IS NOT NULL")
                    .HasDatabaseName("UX_BlocagesVente_ProduitId");
                // The same rule applies on the other target: at most one block per entry line,
                // with product-level rows excluded by the filter.
                entity.HasIndex(e => e.LigneEntreeId)
                    .IsUnique()
                    .HasFilter("\"LigneEntreeId\" IS NOT NULL")
                    .HasDatabaseName("UX_BlocagesVente_LigneEntreeId");
                // Both relationships cascade, so deleting either the product or the entry line
                // also deletes its block.
                entity.HasOne(e => e.Produit).WithMany().HasForeignKey(e => e.ProduitId).OnDelete(DeleteBehavior.Cascade);
                entity.HasOne(e => e.LigneEntree).WithMany().HasForeignKey(e => e.LigneEntreeId).OnDelete(DeleteBehavior.Cascade);
            });

            // Paramètres des alertes ; Id attribué par l'application.
            modelBuilder.Entity<AlerteMargeEntreeSet>(entity =>
            {
                entity.ToTable("AlertesMargeEntree");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
            });

            // Alert settings with an application-assigned Id; TypesSuivis is a single text column
            // capped at 200 characters.
            modelBuilder.Entity<AlerteMouvementsEntreesSet>(entity =>
            {
                entity.ToTable("AlertesMouvementsEntrees");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.TypesSuivis).HasMaxLength(200);
            });

            // Like the other alert tables, the Id must be set by the application before insert.
            modelBuilder.Entity<AlerteAvisControleMedicalSet>(entity =>
            {
                entity.ToTable("AlertesAvisControleMedical");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
            });

            // Same pattern again: a settings table with an application-assigned Id.
            modelBuilder.Entity<AlerteFacturesNonImporteesSet>(entity =>
            {
                entity.ToTable("AlertesFacturesNonImportees");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
            });

            // ---- Tâches & Rappels ----

            // Registre des tâches; Cle fait unicité des tâches ouvertes.
            modelBuilder.Entity<TacheSet>(entity =>
            {
                // The Id is never generated by EF, so a new task must receive its Id from the code
                // that creates it.
                entity.ToTable("Taches");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.Type).HasMaxLength(50).IsRequired();
                entity.Property(e => e.Cle).HasMaxLength(200);
                entity.Property(e => e.Titre).HasMaxLength(300).IsRequired();
                entity.Property(e => e.ObjetType).HasMaxLength(30);
                entity.Property(e => e.ObjetId).HasMaxLength(60);
                entity.Property(e => e.Statut).HasMaxLength(20).IsRequired();
                entity.Property(e => e.Origine).HasMaxLength(20).IsRequired();
                entity.Property(e => e.Destinataire).HasMaxLength(40).IsRequired();
                entity.Property(e => e.PreuveExigee).HasMaxLength(20).IsRequired();
                entity.Property(e => e.UniteCompteur).HasMaxLength(30);
                entity.Property(e => e.CompteurInitial).HasPrecision(18, 2);
                entity.Property(e => e.CompteurRestant).HasPrecision(18, 2);
                // Uniqueness applies only to rows whose Cle is set and whose Statut is one of the
                // four listed values. Once a task's Statut leaves that list, another task may
                // reuse the same Cle. The Statut strings here must therefore match the values the
                // application writes.
                entity.HasIndex(e => e.Cle)
                    .IsUnique()
                    .HasDatabaseName("UX_Taches_Cle_Ouverte")
                    .HasFilter("\"Cle\" IS NOT NULL AND \"Statut\" IN ('AFaire','EnCours','Bloquee','AValider')");
                // Serves queries listing an employee's tasks by status; the next index serves
                // listings by status and type.
                entity.HasIndex(e => new { e.EmployeSetId, e.Statut })
                    .HasDatabaseName("IX_Taches_Employe_Statut");
                entity.HasIndex(e => new { e.Statut, e.Type })
                    .HasDatabaseName("IX_Taches_Statut_Type");
                // The relationship is configured from the task side: deleting a task deletes its
                // steps.
                entity.HasMany(e => e.Etapes).WithOne(e => e.Tache)
                    .HasForeignKey(e => e.TacheId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Steps belong to a task through TacheId; the index supports loading all steps of one
            // task.
            modelBuilder.Entity<TacheEtapeSet>(entity =>
            {
                entity.ToTable("TacheEtapes");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Libelle).HasMaxLength(300).IsRequired();
                entity.HasIndex(e => e.TacheId)
                    .HasDatabaseName("IX_TacheEtapes_TacheId");
            });

            // Historique des événements d'une tâche, supprimé avec la tâche.
            modelBuilder.Entity<TacheEvenementSet>(entity =>
            {
                entity.ToTable("TacheEvenements");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Type).HasMaxLength(30).IsRequired();
                entity.Property(e => e.Auteur).HasMaxLength(20).IsRequired();
                entity.HasIndex(e => e.TacheId)
                    .HasDatabaseName("IX_TacheEvenements_TacheId");
                entity.HasIndex(e => e.Le)
                    .HasDatabaseName("IX_TacheEvenements_Le");
                // A foreign key to TacheSet with no navigation on either side, so deleting a task
                // cascades to its events even though neither class references the other.
                entity.HasOne<TacheSet>()
                    .WithMany()
                    .HasForeignKey(e => e.TacheId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Mémoire locale du routage : type de tâche -> destinataires mémorisés.
            modelBuilder.Entity<TacheRoutageSet>(entity =>
            {
                // The task Type string is the primary key, giving one routing row per type.
                // Destinataires is a single text column capped at 400 characters.
                entity.ToTable("TachesRoutage");
                entity.HasKey(e => e.Type);
                entity.Property(e => e.Type).HasMaxLength(50);
                entity.Property(e => e.Destinataires).HasMaxLength(400);
            });

            // Règles locales des tâches récurrentes.
            modelBuilder.Entity<TacheRecurrenteSet>(entity =>
            {
                // Recurring rule definitions with an identity Id by convention; Frequence,
                // Destinataire and PreuveExigee are required strings.
                entity.ToTable("TachesRecurrentes");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Titre).HasMaxLength(300).IsRequired();
                entity.Property(e => e.Frequence).HasMaxLength(20).IsRequired();
                entity.Property(e => e.Destinataire).HasMaxLength(40).IsRequired();
                entity.Property(e => e.PreuveExigee).HasMaxLength(20).IsRequired();
            });

            // Réglages des tâches ; Id attribué par l'application.
            modelBuilder.Entity<ReglagesTachesSet>(entity =>
            {
                // Single settings table whose Id the application sets.
                entity.ToTable("ReglagesTaches");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Id).ValueGeneratedNever();
            });

            // Présence des employés ; une ligne par employé.
            modelBuilder.Entity<PresenceEmployeSet>(entity =>
            {
                // EmployeSetId is both key and identity of the employee, so each employee has at
                // most one presence row, inserted with that Id.
                entity.ToTable("PresencesEmployes");
                entity.HasKey(e => e.EmployeSetId);
                entity.Property(e => e.EmployeSetId).ValueGeneratedNever();
                entity.Property(e => e.Poste).HasMaxLength(100);
            });

            modelBuilder.Entity<EcheanceReglementaireSet>(entity =>
            {
                // Regulatory deadlines with a generated Id and optional invoice number and notes.
                entity.ToTable("EcheancesReglementaires");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.NumeroFacture).HasMaxLength(40);
                entity.Property(e => e.Notes).HasMaxLength(500);
            });

            // Commandes de la boutique clients reçues localement.
            modelBuilder.Entity<CommandeBoutiqueEntranteSet>(entity =>
            {
                entity.ToTable("CommandesBoutiqueEntrantes");
                entity.HasKey(e => e.Id);
                // Orders keep the Id supplied with them, since EF never generates it; the
                // StatutLocal index serves queries by local processing state.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.Property(e => e.Numero).HasMaxLength(50);
                entity.Property(e => e.NomClient).HasMaxLength(200);
                entity.Property(e => e.Telephone).HasMaxLength(30);
                entity.Property(e => e.Wilaya).HasMaxLength(100);
                entity.Property(e => e.Commune).HasMaxLength(100);
                entity.Property(e => e.Adresse).HasMaxLength(500);
                entity.HasIndex(e => e.StatutLocal)
                    .HasDatabaseName("IX_CommandesBoutiqueEntrantes_StatutLocal");
            });

            // Boîte de sortie des messages destinés à la boutique.
            modelBuilder.Entity<BoutiqueOutboxSet>(entity =>
            {
                // Shop outbox, shaped like EchangeOutbox: TraiteLe for processing time and a
                // unique OperationId.
                entity.ToTable("BoutiqueOutbox");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Erreur).HasMaxLength(500);
                entity.Property(e => e.CreeLe).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.TraiteLe).HasDatabaseName("IX_BoutiqueOutbox_TraiteLe");
                // Garde-fou anti-doublon : au plus un envoi par OperationId.
                entity.HasIndex(e => e.OperationId).IsUnique().HasDatabaseName("IX_BoutiqueOutbox_OperationId");
            });

            // File des sorties dont les agrégats analytiques sont à recalculer ;
            // l'index sur SortieId n'est pas unique : plusieurs demandes pour
            // la même sortie peuvent coexister.
            modelBuilder.Entity<AnalyticsRecomputeQueue>(entity =>
            {
                entity.ToTable("AnalyticsRecomputeQueue");
                entity.HasKey(e => e.Id);
                // EnqueuedAt is filled by the database when the insert leaves it at its default
                // value.
                entity.Property(e => e.EnqueuedAt).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.SortieId).HasDatabaseName("IX_AnalyticsRecomputeQueue_SortieId");
            });

            // Dimension des produits de l'entrepôt statistique.
            modelBuilder.Entity<DimProduit>(entity =>
            {
                // Product dimension keyed by the application's product Id. The indexes on
                // category, DCIId and FabricantId serve filtering and grouping on those
                // attributes.
                entity.ToTable("DimProduit");
                entity.HasKey(e => e.ProduitId);
                entity.Property(e => e.ProduitId).ValueGeneratedNever();
                entity.Property(e => e.NomCommercial).HasMaxLength(300);
                entity.Property(e => e.CodeBarre).HasMaxLength(50);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.HasIndex(e => e.CategorieProduit).HasDatabaseName("IX_DimProduit_Categorie");
                entity.HasIndex(e => e.DCIId).HasDatabaseName("IX_DimProduit_DCIId");
                entity.HasIndex(e => e.FabricantId).HasDatabaseName("IX_DimProduit_FabricantId");
            });

            // Dimension des fournisseurs de l'entrepôt statistique.
            modelBuilder.Entity<DimFournisseur>(entity =>
            {
                // Supplier dimension keyed by the application's supplier Id, which EF never
                // generates.
                entity.ToTable("DimFournisseur");
                entity.HasKey(e => e.FournisseurId);
                entity.Property(e => e.FournisseurId).ValueGeneratedNever();
                entity.Property(e => e.Nom).HasMaxLength(300);
                entity.Property(e => e.NumeroIdentificationFiscal).HasMaxLength(50);
                entity.Property(e => e.RegistreDeCommerce).HasMaxLength(50);
                entity.Property(e => e.ArticleImposition).HasMaxLength(50);
            });

            // Fiscal parameters listed by DateEffective; finding the parameter in force at a date
            // means looking for the latest DateEffective that is not after that date.
            modelBuilder.Entity<DimParametreFiscal>(entity =>
            {
                entity.ToTable("DimParametreFiscal");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Source).HasMaxLength(200);
                // Retrouver le paramètre fiscal en vigueur à une date.
                entity.HasIndex(e => e.DateEffective).HasDatabaseName("IX_DimParametreFiscal_DateEffective");
            });

            modelBuilder.Entity<FaitAchats>(entity =>
            {
                // Purchase fact table, one row per purchase invoice line, as enforced by the
                // unique grain index below.
                entity.ToTable("FaitAchats");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.CategorieProduit).HasMaxLength(20);
                entity.Property(e => e.Qte).HasPrecision(18, 6);
                // Une ligne de facture d'achat ne peut générer qu'un seul fait.
                entity.HasIndex(e => new { e.EntreeId, e.LigneEntreeId }).IsUnique().HasDatabaseName("UX_FaitAchats_Grain");
                // Separate from the grain index so queries filtering by entry alone have a
                // single-column index.
                entity.HasIndex(e => e.EntreeId).HasDatabaseName("IX_FaitAchats_EntreeId");
                entity.HasIndex(e => e.DateKey).HasDatabaseName("IX_FaitAchats_DateKey");
                // Leading with FournisseurId serves per-supplier queries over a DateKey range.
                entity.HasIndex(e => new { e.FournisseurId, e.DateKey }).HasDatabaseName("IX_FaitAchats_Fournisseur_DateKey");
                entity.HasIndex(e => e.ProduitId).HasDatabaseName("IX_FaitAchats_ProduitId");
            });

            modelBuilder.Entity<AggAchatsJour>(entity =>
            {
                // Daily purchase aggregate, unique per day and supplier, so recomputation must
                // update the existing row for that pair.
                entity.ToTable("AggAchatsJour");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.Qte).HasPrecision(18, 6);
                entity.HasIndex(e => new { e.DateKey, e.FournisseurId }).IsUnique().HasDatabaseName("UX_AggAchatsJour_Naturel");
            });

            modelBuilder.Entity<AchatsRecomputeQueue>(entity =>
            {
                // Queue of entries whose purchase aggregates must be recomputed; the EntreeId
                // index is not unique, so the same entry may be queued several times.
                entity.ToTable("AchatsRecomputeQueue");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.EnqueuedAt).HasDefaultValueSql(useNpgsql ? "now()" : "GETDATE()");
                entity.HasIndex(e => e.EntreeId).HasDatabaseName("IX_AchatsRecomputeQueue_EntreeId");
            });
        }
    }
}
