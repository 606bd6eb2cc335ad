/*
 * Entity Framework Core context for a PostgreSQL database reached through Npgsql, exposing the
 * application's tables as entity sets. Every save goes through one path. It first stops updates
 * from writing product and supplier columns that database triggers maintain. Next, the static
 * observer, if one is set, captures the pending changes, and the callback it returns runs only
 * after the database write succeeds. Unless the caller supplied already-configured options,
 * OnConfiguring picks the connection string, sets up Npgsql and adds the interceptors. A
 * model-wide convention gives every decimal a precision of 18 and a scale of 2.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Entities;
using System;
using System.Threading.Tasks;

namespace DalvoNo.Models
{
    public partial class AppDbContext : DbContext
    {
        /// <summary>
        /// Set only by the string constructor. When it is null, OnConfiguring falls back to the
        /// environment variable and then to the built-in default.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Filled only by the params constructor. OnConfiguring appends these after its own LIKE
        /// interceptor, and only when it builds the options itself.
        /// </summary>
        private readonly Microsoft.EntityFrameworkCore.Diagnostics.SaveChangesInterceptor[] _saveChangesInterceptors;
        /// <summary>
        /// Set to true on every OnConfiguring call, before the IsConfigured check, so it is true
        /// even for contexts built from external options.
        /// </summary>
        private bool _useNpgsql;

        public DbSet<ClientSet> Clients { get; set; }
        public DbSet<ClientRelationSet> ClientRelations { get; set; }
        public DbSet<ClientNoteSet> ClientNotes { get; set; }
        public DbSet<SuiviChroniqueSet> SuivisChroniques { get; set; }
        public DbSet<OfficineSet> Officines { get; set; }
        public DbSet<ParametreSet> Parametres { get; set; }
        public DbSet<PosteSet> PCs { get; set; }
        public DbSet<CompteSet> Comptes { get; set; }
        public DbSet<DepotSet> Depots { get; set; }
        public DbSet<ProduitSet> Produits { get; set; }
        public DbSet<FournisseurSet> Fournisseurs { get; set; }
        public DbSet<LigneEntreeSet> LigneEntrees { get; set; }
        public DbSet<LigneSortieSet> LigneSorties { get; set; }
        public DbSet<LigneSortieChifaSet> LigneSortieChifas { get; set; }
        public DbSet<SortieBase> Sorties { get; set; }
        public DbSet<SortieEchangeEnvoyeSet> SortieEchangeEnvoyes { get; set; }
        public DbSet<Preparation> Preparations { get; set; }
        public DbSet<SortieVenteLibreSet> SortieVentes { get; set; }
        public DbSet<SortieVenteChifaSet> SortieVenteChifaSets { get; set; }
        public DbSet<SortieInventaireSet> SortieInventaireSets { get; set; }
        public DbSet<SortieProduitsAbimesSet> SortieProduitsAbimesSets { get; set; }
        public DbSet<SortieProduitsPerimesSet> SortieProduitsPerimesSets { get; set; }
        public DbSet<FactureVenteSet> FacturesVentes { get; set; }
        public DbSet<StockSet> Stock { get; set; }
        public DbSet<EntreeAvoirSet> EntreeAvoirSets { get; set; }
        public DbSet<EntreeRegularisationSet> EntreeRegularisationSets { get; set; }
        public DbSet<BrinoVan.DomainModels.Models.EntreesAchatClientSet> EntreesAchatClientSets { get; set; }
        public DbSet<InventairesSet> InventaireSets { get; set; }
        public DbSet<LigneInventaireSet> LigneInventaireSets { get; set; }
        public DbSet<AjustementStockSet> AjustementStockSets { get; set; }
        public DbSet<StockTransaction> StockTransactions { get; set; }
        public DbSet<ProduitsManquantsSet> ProduitsManquantsSets { get; set; }
        public DbSet<PaiementFournisseurSet> PaiementFournisseurSets { get; set; }
        public DbSet<EntreeInventaireSet> EntreeInventaireSets { get; set; }
        public DbSet<SPMedicament> SPMedicaments { get; set; }
        public DbSet<ClientTraitementSet> ClientTraitementSets { get; set; }
        public DbSet<WilayaSet> Wilayas { get; set; }
        public DbSet<DairaSet> Dairas { get; set; }
        public DbSet<AttributSet> Attributs { get; set; }
        public DbSet<CategorieSet> Categories { get; set; }

        // Table per-Type : base ProduitSet + extension ParapharmacieSet
        public DbSet<ParapharmacieSet> Parapharmacies { get; set; }

        // Composition des préparations — override par préparation des quantités
        public DbSet<IngredientPreparationSet> IngredientPreparations { get; set; }
        public DbSet<FichePaieSet> FichesPaie { get; set; }
        public DbSet<CongeSet> Conges { get; set; }
        public DbSet<JourTravailSet> JoursTravail { get; set; }
        public DbSet<SecurityPermission> SecurityPermissions { get; set; }
        public DbSet<EmployeePermission> EmployeePermissions { get; set; }
        public DbSet<PermissionCatalogSet> PermissionCatalog { get; set; }
        public DbSet<RoleSet> Roles { get; set; }
        public DbSet<RolePermissionSet> RolePermissions { get; set; }
        public DbSet<ServicePharmacieSet> ServicesPharmacie { get; set; }
        public DbSet<LigneServiceVenteLibreSet> LignesServicesVenteLibre { get; set; }
        public DbSet<LigneServicePreparationSet> LignesServicesPreparation { get; set; }
        public DbSet<LignePreparationVenteSet> LignesPreparationVente { get; set; }
        public DbSet<TransfertInterdepotSet> TransfertsInterdepots { get; set; }
        public DbSet<LigneTransfertInterdepotSet> LignesTransfertsInterdepots { get; set; }
        public DbSet<DalvoNo.Core.Base.AuditLog> AuditLogs { get; set; }
        public DbSet<Sync.Library.Models.SyncMetadata> SyncMetadata { get; set; }
        public DbSet<ProduitStats> ProduitStats { get; set; }
        public DbSet<DCIStats> DCIStats { get; set; }
        public DbSet<StatsRecomputeQueue> StatsRecomputeQueue { get; set; }
        public DbSet<CommandeSet> Commandes { get; set; }
        public DbSet<LigneCommandeSet> LignesCommande { get; set; }
        public DbSet<CommandeEntreeSet> CommandeEntrees { get; set; }
        public DbSet<CommandeClientSet> CommandesClients { get; set; }
        public DbSet<ConditionGrossisteSet> ConditionsGrossistes { get; set; }
        public DbSet<ColisageProduitSet> ColisagesProduits { get; set; }
        public DbSet<PromotionGrossisteSet> PromotionsGrossistes { get; set; }
        public DbSet<AnnonceGrossisteSet> AnnoncesGrossistes { get; set; }
        public DbSet<OuvertureTiroirCaisseSet> OuverturesTiroirCaisse { get; set; }

        // Tables analytics
        public DbSet<Statistiques.DimDate> DimDates { get; set; }
        public DbSet<Statistiques.FaitVentes> FaitVentes { get; set; }
        public DbSet<Statistiques.AggVentesJour> AggVentesJours { get; set; }
        public DbSet<Statistiques.AggVentesAnalyse> AggVentesAnalyses { get; set; }
        public DbSet<Statistiques.AggVentesFournisseur> AggVentesFournisseurs { get; set; }
        public DbSet<Statistiques.AggPerfEmploye> AggPerfEmployes { get; set; }
        public DbSet<Statistiques.AnalyticsRecomputeQueue> AnalyticsRecomputeQueue { get; set; }

        // Tables achats analytics.
        public DbSet<Statistiques.DimProduit> DimProduits { get; set; }
        public DbSet<Statistiques.DimFournisseur> DimFournisseurs { get; set; }
        public DbSet<Statistiques.DimParametreFiscal> DimParametresFiscaux { get; set; }
        public DbSet<Statistiques.FaitAchats> FaitAchats { get; set; }
        public DbSet<Statistiques.AggAchatsJour> AggAchatsJours { get; set; }
        public DbSet<Statistiques.AchatsRecomputeQueue> AchatsRecomputeQueue { get; set; }

        // Journal local opérations mobiles.
        public DbSet<MobileOperationLog> MobileOperationLogs { get; set; }

        // Telegram outbox local (dispatcher Telegram côté PC parent — fonctionne hors-ligne).
        public DbSet<NotificationTelegramOutboxSet> NotificationTelegramOutbox { get; set; }

        // Mapping Clé -> chat Telegram.
        public DbSet<NotificationTelegramCleSet> NotificationTelegramCles { get; set; }

        // Digest du matin : événements du jour.
        public DbSet<NotificationTelegramDigestSet> NotificationTelegramDigest { get; set; }

        // Outbox push FCM (téléphones grossistes).
        public DbSet<NotificationPushOutboxSet> NotificationPushOutbox { get; set; }

        // Règle de notification éditable (service/type/prio/dedupKey/message/cibles).
        public DbSet<NotificationRegleSet> NotificationRegles { get; set; }
        public DbSet<NotificationRegleCibleSet> NotificationRegleCibles { get; set; }

        // Échanges : outbox sortant + journal entrant.
        public DbSet<EchangeOutboxSet> EchangeOutbox { get; set; }
        public DbSet<EchangeEntrantSet> EchangeEntrants { get; set; }

        // Réseau pharmaciens + blocages de vente.
        public DbSet<PartenariatPortailSet> PartenariatsPortail { get; set; }
        public DbSet<VitrineProduitSet> VitrineProduits { get; set; }
        public DbSet<MargeMinimumProduitSet> MargesMinimumsProduits { get; set; }
        public DbSet<BlocageVenteSet> BlocagesVente { get; set; }

        // Événements sur les sorties.
        public DbSet<SortieEvenementSet> SortieEvenements { get; set; }

        public DbSet<ApprentissageFactureSet> ApprentissagesFacture { get; set; }

        // Alertes locales.
        public DbSet<AlerteMargeEntreeSet> AlertesMargeEntree { get; set; }
        public DbSet<AlerteMouvementsEntreesSet> AlertesMouvementsEntrees { get; set; }
        public DbSet<AlerteAvisControleMedicalSet> AlertesAvisControleMedical { get; set; }
        public DbSet<AlerteFacturesNonImporteesSet> AlertesFacturesNonImportees { get; set; }

        // Tâches & rappels.
        public DbSet<TacheSet> Taches { get; set; }
        public DbSet<TacheEtapeSet> TacheEtapes { get; set; }
        public DbSet<TacheEvenementSet> TacheEvenements { get; set; }
        public DbSet<TacheRoutageSet> TachesRoutage { get; set; }
        public DbSet<TacheRecurrenteSet> TachesRecurrentes { get; set; }
        public DbSet<ReglagesTachesSet> ReglagesTaches { get; set; }
        public DbSet<PresenceEmployeSet> PresencesEmployes { get; set; }
        public DbSet<EcheanceReglementaireSet> EcheancesReglementaires { get; set; }

        // Miroir BOUTIQUE grossiste.
        public DbSet<CommandeBoutiqueEntranteSet> CommandesBoutiqueEntrantes { get; set; }
        public DbSet<BoutiqueOutboxSet> BoutiqueOutbox { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.Fabricant> Fabricants { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.Forme> Formes { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.DCI> DCIs { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.DCIInteraction> DCIInteractions { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.NomMarque> NomMarques { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.ProduitImage> ProduitImages { get; set; }

        // Fusion produits : journal (idempotence) + override.
        public DbSet<ProduitMergeSet> ProduitMerges { get; set; }
        public DbSet<ProduitMergeApplied> ProduitMergeApplieds { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.AttributDefinition> AttributDefinitions { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.Categorie> CategoriesSync { get; set; }

        public DbSet<DalvoNo.Models.SyncMirror.CategorieAttribut> CategorieAttributs { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.ParapharmacieAttributValeur> ParapharmacieAttributValeurs { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.Substance> Substances { get; set; }
        public DbSet<DalvoNo.Models.SyncMirror.ParapharmacieSubstance> ParapharmacieSubstances { get; set; }

        /// <summary>
        /// Builds no options, so OnConfiguring configures Npgsql itself and then registers the
        /// given interceptors on top of the built-in one.
        /// </summary>
        public AppDbContext(
            params Microsoft.EntityFrameworkCore.Diagnostics.SaveChangesInterceptor[] saveChangesInterceptors)
        {
            _saveChangesInterceptors = saveChangesInterceptors;
        }

        /// <summary>
        /// When these options already name a provider, OnConfiguring returns early. In that case
        /// the legacy timestamp switch, split queries and the case-insensitive LIKE interceptor
        /// must come from the caller's options.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
        {
        }

        // Constructeur parameterless pour EF Core Tools (migrations / design-time)
        public AppDbContext() { }

        // Constructeur legacy avec chaîne de connexion
        public AppDbContext(string connectionString)
        {
            // An explicit string here takes precedence over the environment variable. An empty or
            // whitespace string still ends on the built-in default, not the variable, because `??`
            // only replaces null.
            _connectionString = connectionString;
        }

        /// <summary>
        /// Static, so one observer is shared by every context instance in the process. Setting it
        /// affects all later saves, and leaving it null makes saves skip capture entirely.
        /// </summary>
        public static IObservateurEcritures Observateur { get; set; }

        /// <summary>
        /// The order is fixed. Trigger-owned columns are unmarked first, so the observer sees the
        /// same changes EF will send. The observer captures before the write, and its callback runs
        /// after. If base.SaveChanges throws, the callback is never invoked. The parameterless
        /// SaveChanges in DbContext routes through this overload.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            IgnoreQteStockOnModifiedProduits();
            // Capturer returns an action to run after the save. If Observateur or that action is
            // null, nothing runs afterward.
            System.Action apres = Observateur?.Capturer(this);
            int n = base.SaveChanges(acceptAllChangesOnSuccess);
            apres?.Invoke();
            return n;
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, System.Threading.CancellationToken cancellationToken = default)
        {
            IgnoreQteStockOnModifiedProduits();
            // The capture itself is awaited with the caller's token, so cancellation can stop the
            // operation before any SQL is sent. SaveChangesAsync(CancellationToken) also reaches
            // this overload.
            var apres = Observateur != null ? await Observateur.CapturerAsync(this, cancellationToken) : null;
            int n = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            apres?.Invoke();
            return n;
        }

        /// <summary>
        /// QteStock est maintenant géré par les triggers SQL. EF Core ne doit
        /// jamais écrire dedans sur un ProduitSet modifié.
        /// On exclut ces colonnes des UPDATE EF. Les INSERT continuent à inclure
        /// QteStock=0 (pas de conflit avec le trigger en INSERT).
        /// </summary>
        private void IgnoreQteStockOnModifiedProduits()
        {
            // Entries<ProduitSet>() also yields tracked ParapharmacieSet entities, which the
            // runtime type check further down relies on.
            foreach (var entry in ChangeTracker.Entries<DalvoNo.Models.ProduitSet>())
            {
                // Added and Deleted entries are left untouched. Only updates lose these columns.
                if (entry.State != EntityState.Modified)
                    continue;

                // Clearing IsModified drops the column from the UPDATE statement. After a
                // successful save, the tracked QteStock keeps the value set in memory rather than
                // the trigger's result, so code needing the real stock must reload the entity. If
                // QteStock was the only property changed, no product column is left for EF to
                // write.
                entry.Property(e => e.QteStock).IsModified = false;
                entry.Property(e => e.DernierSequenceLot).IsModified = false;
                entry.Property(e => e.CodeCourt).IsModified = false;

                // The unit count per pack is frozen only when the runtime type is
                // ParapharmacieSet. A plain ProduitSet can still update it through EF.
                if (entry.Entity is ParapharmacieSet)
                {
                    entry.Property(e => e.NbrUnitesParConditionnement).IsModified = false;
                }
            }

            // Idem FournisseurSet : Solde, TotalAchats, TotalPayements sont
            // gérés par les triggers SQL d'EntreeSet/PaiementFournisseurSet.
            // Empêcher l'écrasement par un save-changes EF de la fiche fournisseur.
            foreach (var f in ChangeTracker.Entries<FournisseurSet>())
            {
                // Same rule as for products: only Modified entries are filtered. A newly added
                // supplier row still inserts whatever Solde and totals the entity holds.
                if (f.State != EntityState.Modified) continue;
                f.Property(e => e.Solde).IsModified = false;
                f.Property(e => e.TotalAchats).IsModified = false;
                f.Property(e => e.TotalPayements).IsModified = false;
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            _useNpgsql = true;

            // When options arrive preconfigured, nothing below runs: no switch, no connection
            // string choice and no interceptors from this method.
            if (optionsBuilder.IsConfigured)
            {
                return;
            }

            // Restaure l'ancien comportement Npgsql pour les DateTime
            // (pas d'exigence Kind=Utc sur les colonnes timestamptz).
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

            // Chaîne Postgres : chaîne du constructeur > env var > default localhost:5433.
            var connStr = _connectionString ?? Environment.GetEnvironmentVariable("DALVONO_PG_CONN");
            // Whitespace counts as missing. For example, DALVONO_PG_CONN set to "  " with no
            // constructor string leads to the built-in default below.
            if (string.IsNullOrWhiteSpace(connStr))
            {
                // The fallback targets a server on localhost port 5433, with at most 40 pooled
                // connections and a 30-second connection timeout.
                connStr = "Host=localhost;Port=5433;Database=DalvoNoDB;Username=dalvono;Password=YOUR_PASSWORD;Maximum Pool Size=40;Connection Idle Lifetime=60;Timeout=30";
            }

            // Split queries become the default, so a query with several Include calls sends one
            // SQL statement per included collection instead of one large join. Ignoring
            // PendingModelChangesWarning keeps migration calls from failing when the model differs
            // from the latest snapshot. The case-insensitive LIKE interceptor is added to each
            // context configured here.
            optionsBuilder.UseNpgsql(connStr, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
                          .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
                          .AddInterceptors(new DalvoNo.Infrastructure.Database.NpgsqlCaseInsensitiveLikeInterceptor());

            // Null for the parameterless, string and options constructors. An empty params array
            // is skipped as well.
            if (_saveChangesInterceptors != null && _saveChangesInterceptors.Length > 0)
            {
                optionsBuilder.AddInterceptors(_saveChangesInterceptors);
            }
        }

        // Convention EF Core : tout decimal est defini a precision 18, scale 2.
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            // Explicit column configuration in the model still overrides this convention. With
            // scale 2, PostgreSQL stores 12.345 as 12.35, and values need at most 16 digits before
            // the decimal point.
            configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
        }
    }
}
