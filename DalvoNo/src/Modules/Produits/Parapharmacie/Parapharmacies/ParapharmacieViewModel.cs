/*
 * Backs a parapharmacy product screen that combines a filtered, projected product grid with an
 * editor for one product and its category attribute values. Each row added to the grid gets a
 * change handler, then has its online-shop state and minimum margin loaded in bulk and merged in
 * on the UI thread. Edits to the grid's shop, margin, unit-count and flag columns are saved right
 * away, without the Save button. Three suppression flags separate values written from the database
 * from values the user typed, so merges and category resets do not trigger saves or reloads. The
 * stock and "published" filters are combined into one predicate that is shared by refresh and
 * search.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Boutique.Services;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Produits.Marges;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies
{
    public class ParapharmacieViewModel : ManyToManyEntityViewModel<ParapharmacieSet, Guid, CategorieAttributSet, ParapharmacieCategorieAttributSet>, IViewModelHeader
    {
        private readonly Repository<CategorieSet> _categorieRepository;
        private readonly Repository<Fabricant> _fabricantRepository;
        private readonly IDialogService _dialogService;
        private readonly Func<DbContext> _dbContextFactory;
        private readonly ProduitsRepository _produitsRepository;
        private readonly IVitrinePublicationService _vitrine;

        public ParapharmacieViewModel(IEnumerable<IManagementAction<ParapharmacieSet>> actions,
            IEnumerable<Prism.Events.IEventSubscription> subscriptions, Repository<ParapharmacieSet, Guid> repository,
            SearchViewModel<ParapharmacieSet> searchViewModel, Repository<CategorieSet> categorieRepository,
            Repository<Fabricant> fabricantRepository, IDialogService dialogService, Func<DbContext> dbContextFactory,
            ProduitsRepository produitsRepository, IVitrinePublicationService vitrine)
            : base(actions, subscriptions, repository, [],
                [$"{nameof(ParapharmacieCategorieAttributSet.CategorieAttributSet)}.{nameof(CategorieAttributSet.AttributSet)}"], searchViewModel)
        {
            _categorieRepository = categorieRepository;
            _fabricantRepository = fabricantRepository;
            _dialogService = dialogService;
            _dbContextFactory = dbContextFactory;
            _produitsRepository = produitsRepository;
            _vitrine = vitrine;
            Fabricants = new();
            CategoriesFKs = new();
            AttributsForCategory = new();
            OpenPhotoSubmissionCommand = new AppCommand(OpenPhotoSubmission) { Caption = "Soumettre des photos" };
            PublierSelectionCommand = new AppCommand(PublierSelection) { Caption = "Publier la sélection" };
            RetirerSelectionCommand = new AppCommand(RetirerSelection) { Caption = "Retirer la sélection" };
            // New is the header's main action; the photo and shop commands are secondary.
            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [OpenPhotoSubmissionCommand, PublierSelectionCommand, RetirerSelectionCommand];
            // Maps each product to a grid row, turning the manufacturer and category references
            // into their names, or null when they are missing.
            CurrentProjector = p => new ParapharmacieSetDto
            {
                Id = p.Id, NomCommercial = p.NomCommercial, Fabricant = p.Fabricant != null ? p.Fabricant.Nom : null,
                CodeBarre = p.CodeBarre, Categorie = p.Categorie != null ? p.Categorie.Nom : null,
                Description = p.Description, QteStock = p.QteStock, Expirable = p.Expirable, GereLot = p.GereLot,
                Actif = p.Actif, NbUnites = p.NbrUnitesParConditionnement
            };
            // Every row that is added to the projection passes through OnProjectedEntitiesChanged,
            // which wires up saving and enrichment for it.
            ProjectedEntities.CollectionChanged += OnProjectedEntitiesChanged;
            // The product key is a Guid that the database does not generate: a new product gets
            // its own before it is saved, as IngredientPreparationViewModel does.
            BeforeValiderNouveau += (_, _) => Entity.Id = Guid.NewGuid();
            // Clearing the category after New or Cancel keeps the previous product's category and
            // attributes from carrying over.
            AfterNouveau += (_, _) => ResetCategorie();
            AfterCancel += (_, _) => ResetCategorie();
            // Both lookups start without being awaited, so the lists fill in after the constructor
            // returns.
            _ = LoadFabricantsAsync();
            _ = LoadCategoriesFKsAsync();
        }

        public AppCommand OpenPhotoSubmissionCommand { get; }
        public AppCommand PublierSelectionCommand { get; }
        public AppCommand RetirerSelectionCommand { get; }
        public ObservableCollection<Fabricant> Fabricants { get; }

        // ---- Filtres métier ----
        private bool _vracEnStockSeulement;

        public bool VracEnStockSeulement
        {
            get => _vracEnStockSeulement;
            set
            {
                // SetProperty returns false when the value is unchanged, so setting the same value
                // again does not refresh the grid.
                if (!SetProperty(ref _vracEnStockSeulement, value)) return;
                ApplyFilters();
            }
        }

        /// <summary>
        /// The predicate is static because it does not depend on any instance state.
        /// </summary>
        private static readonly Expression<Func<ParapharmacieSet, bool>> VracEnStockPredicate =
            p => p.QteStock > 0;

        /// <summary>
        /// Holds the "published only" condition built from the last set of ids read, or null when
        /// that filter is off.
        /// </summary>
        private Expression<Func<ParapharmacieSet, bool>>? _idsPubliesPredicate;

        private bool _enLigneSeulement;
        public bool EnLigneSeulement
        {
            get => _enLigneSeulement;
            set
            {
                if (!SetProperty(ref _enLigneSeulement, value)) return;
                // The published ids must be read from the database first, so this filter is
                // applied asynchronously, unlike the stock filter.
                _ = ApplyEnLigneFiltreAsync(value);
            }
        }

        /// <summary>
        /// Set while the code itself writes MargeMinimumPourcent into rows, so OnGridFlagChanged
        /// does not save that value back.
        /// </summary>
        private bool _suppressMargePersist;
        /// <summary>
        /// Set while the code itself writes EnLigne or PrixEnLigne into rows, so those writes are
        /// not saved back as user edits.
        /// </summary>
        private bool _suppressVitrinePersist;

        private async Task ApplyEnLigneFiltreAsync(bool actif)
        {
            if (actif)
            {
                List<Guid> ids;
                try
                {
                    ids = await _produitsRepository.GetProduitIdsPubliesAsync();
                }
                catch
                {
                    // Lecture impossible → aucun produit considéré publié (fermé par défaut).
                    ids = new List<Guid>();
                }
                // Filtre désactivé pendant la lecture : rien à appliquer.
                if (!_enLigneSeulement) return;
                // The list read above is captured in the expression, so each refresh filters
                // against that snapshot until the filter is applied again.
                _idsPubliesPredicate = p => ids.Contains(p.Id);
            }
            else
            {
                _idsPubliesPredicate = null;
            }
            ApplyFilters();
        }
        /// <summary>
        /// The same predicate goes to both the refresh and the search, so both show the same
        /// filtered set; when both filters are off the null predicate clears them.
        /// </summary>
        private void ApplyFilters()
        {
            var predicate = BuildActiveFilterPredicate();
            RefreshPredicate = predicate;
            if (SearchViewModel != null) SearchViewModel.InjectedAndPredicate = predicate;
            RefreshCommand.Execute();
        }
        private void OnSearchQueryRequested(object? sender, EventArgs e)
        {
            // Only fills in the filter when none has been injected yet, so an existing injected
            // predicate is left unchanged.
            if (SearchViewModel!.InjectedAndPredicate == null)
            {
                var predicate = BuildActiveFilterPredicate();
                if (predicate != null) SearchViewModel.InjectedAndPredicate = predicate;
            }
        }
        /// <summary>
        /// Combines the active filters. For example, with both on, the result is QteStock &gt; 0
        /// combined with ids.Contains(Id); with only the published filter on, it is that condition
        /// alone.
        /// </summary>
        private Expression<Func<ParapharmacieSet, bool>>? BuildActiveFilterPredicate()
        {
            Expression<Func<ParapharmacieSet, bool>>? result = null;
            if (VracEnStockSeulement) result = VracEnStockPredicate;
            if (_idsPubliesPredicate != null)
                result = result == null ? _idsPubliesPredicate : result.AndAlso(_idsPubliesPredicate);
            return result;
        }
        public ObservableCollection<DalvoNo.Core.ForeignKeys.ForeignKeyEntity> CategoriesFKs { get; }
        private int? _selectedCategorieId;
        public int? SelectedCategorieId
        {
            get => _selectedCategorieId;
            set
            {
                if (SetProperty(ref _selectedCategorieId, value))
                {
                    // The name is derived from the id, so it must be re-raised whenever the id
                    // changes.
                    RaisePropertyChanged(nameof(SelectedCategorieName));
                    // Internal resets set the id with this flag on, so they do not reload
                    // attributes, which would clear T2s and queue saved rows for removal.
                    if (!_suppressCategorieReload)
                        _ = LoadAttributsForCategorieAsync(value);
                }
            }
        }
        /// <summary>
        /// Looks the id up in CategoriesFKs; it gives an empty string when the id is null or the
        /// list has not loaded it yet.
        /// </summary>
        public string SelectedCategorieName => _selectedCategorieId.HasValue
    ? CategoriesFKs.FirstOrDefault(f => f.Id == _selectedCategorieId.Value)?.Value ?? string.Empty
    : string.Empty;

        public ObservableCollection<CategorieAttributSet> AttributsForCategory { get; }

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParapharmacieSidebar1.png";
        public string Title => "Parapharmacie";
        public ICommand? PrimaryCommand { get; set; }
        public IEnumerable<ICommand> SecondaryCommands { get; set; }

        // ── Flags Expirable/GereLot depuis la grille ──────────────────────────



        private void OnProjectedEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset notification has no NewItems, so it brings no new rows to wire up.
            if (e.NewItems is null) return;
            var nouveaux = new List<ParapharmacieSetDto>();
            foreach (var item in e.NewItems)
            {
                if (item is ParapharmacieSetDto dto)
                {
                    dto.PropertyChanged += OnGridFlagChanged;
                    nouveaux.Add(dto);
                }
            }
            if (nouveaux.Count > 0)
            {
                // Both loads run at the same time without being awaited, and each updates only the
                // rows from this batch.
                _ = MergeVitrineStateAsync(nouveaux);
                _ = MergeMargesMinimumsAsync(nouveaux);
            }
        }
        /// <summary>
        /// Each access creates a new repository over the context factory, casting the context it
        /// produces to AppDbContext.
        /// </summary>
        private MargesRepository RepoMarges => new(() => (AppDbContext)_dbContextFactory());

        /// <summary>Charge les seuils de marge minimum en bloc, de façon non bloquante,
        /// et les reporte en pour cent dans les DTOs. Les valeurs DB font foi.</summary>
        private async Task MergeMargesMinimumsAsync(List<ParapharmacieSetDto> dtos)
        {
            Dictionary<Guid, decimal> minimums;
            try
            {
                minimums = await RepoMarges.GetMinimumsAsync(dtos.Select(d => d.Id));
                // If there are no stored minimums, the rows keep their current values.
                if (minimums.Count == 0) return;
                // The rows are changed on the UI thread. The flag stops each write from coming
                // back through OnGridFlagChanged as a save. For example, a stored rate of 0.12345
                // is shown as 12.34, because Math.Round on a decimal rounds a midpoint to the even
                // digit.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _suppressMargePersist = true;
                    try
                    {
                        foreach (var dto in dtos)
                            if (minimums.TryGetValue(dto.Id, out var taux))
                                dto.MargeMinimumPourcent = Math.Round(taux * 100m, 2);
                    }
                    finally { _suppressMargePersist = false; }
                });
            }
            catch
            {
            }
        }

        /// <summary>Saisie directe de la marge minimum dans la grille : 0 → 1 000 (pour cent).
        /// Saisie invalide → champ remis à vide + dialog, et le minimum enregistré est effacé
        /// (la valeur saisie n'est pas enregistrée).</summary>
        private async Task PersistMargeMinimumAsync(ParapharmacieSetDto dto)
        {
            // The grid holds a percentage and the database holds a rate, so 25 becomes 0.25; an
            // empty cell gives null.
            decimal? taux = dto.MargeMinimumPourcent is { } v
                ? v / 100m  // saisie en pour cent → taux
                : null;
            // Only rates from 0 to 10 (0 to 1,000 percent) pass. A null rate fails both
            // comparisons, so an empty cell goes on to be stored as null. For example, 1500 gives
            // 15, which is rejected.
            if (taux < 0m || taux > 10m)
            {
                MessageBox.Show(
                    "La marge minimum se saisit en pour cent, entre 0 et 1 000 (25 pour 25 %). Laissez la case vide pour ne fixer aucun minimum.",
                    "Marge minimum", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The cell is cleared with the flag on, so the clearing does not start a second
                // save.
                _suppressMargePersist = true;
                try { dto.MargeMinimumPourcent = null; }
                finally { _suppressMargePersist = false; }
                try { await RepoMarges.DefinirMinimumAsync(dto.Id, null); } catch { }
                return;
            }
            try { await RepoMarges.DefinirMinimumAsync(dto.Id, taux); } catch { }
        }

        /// <summary>Charge l'état boutique (EnLigne + PrixEnLigne) de chaque produit projeté,
        /// puis le fusionne dans les DTOs. Les valeurs des colonnes font foi : un
        /// rafraîchissement reprend l'état réel.</summary>
        private async Task MergeVitrineStateAsync(List<ParapharmacieSetDto> dtos)
        {
            Dictionary<Guid, (bool EnLigne, decimal? PrixEnLigne)> etats;
            try
            {
                etats = await _produitsRepository.GetVitrineStatesAsync(dtos.Select(d => d.Id));
                // If no state comes back, the rows keep their defaults, and the shop labels are
                // not computed either.
                if (etats.Count == 0) return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The flag stops each EnLigne or PrixEnLigne write from being saved back,
                    // which would also clear the price.
                    _suppressVitrinePersist = true;
                    try
                    {
                        foreach (var dto in dtos)
                        {
                            if (etats.TryGetValue(dto.Id, out var e))
                            {
                                dto.EnLigne = e.EnLigne;
                                dto.PrixEnLigne = e.PrixEnLigne;
                            }
                        }
                    }
                    finally { _suppressVitrinePersist = false; }
                });
                // The labels depend on EnLigne, so they are computed only after the merge.
                await RafraichirEtatsBoutiqueAsync(dtos);
            }
            catch
            {
            }
        }

        /// <summary>Recalcule l'état boutique (EtatBoutique) de chaque ligne à partir du
        /// diagnostic de publication. Passe unique, best-effort.</summary>
        private async Task RafraichirEtatsBoutiqueAsync(IReadOnlyCollection<ParapharmacieSetDto> dtos)
        {
            if (dtos == null || dtos.Count == 0) return;
            IReadOnlyDictionary<Guid, EtatVitrineProduit> etats;
            try
            {
                etats = await _vitrine.DiagnostiquerAsync(dtos.Select(d => d.Id));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A row that is missing from the diagnosis gets no label.
                    foreach (var dto in dtos)
                        dto.EtatBoutique = etats.TryGetValue(dto.Id, out var etat)
                            ? LibelleEtatBoutique(dto.EnLigne, etat)
                            : null;
                });
            }
            catch
            {
            }
        }

        /// <summary>Libellé de la colonne « Boutique » : produit hors ligne ⇒ pas
        /// d'étiquette ; sinon l'état de la vitrine ou le motif de non-publication.</summary>
        private static string? LibelleEtatBoutique(bool enLigne, EtatVitrineProduit etat)
        {
            // An unknown reason gives no label, and an available product with any other
            // availability shows just "En vitrine".
            if (!enLigne || etat is null) return null;
            return etat.Motif switch
            {
                MotifNonPublie.Aucun => etat.Disponibilite switch
                {
                    DisponibiliteVitrineLocale.DernieresPieces => "En vitrine · dernières pièces",
                    DisponibiliteVitrineLocale.Epuise => "En vitrine · épuisé",
                    _ => "En vitrine"
                },
                MotifNonPublie.ProduitInactif => "Pas en ligne : produit désactivé",
                MotifNonPublie.AucunLotServable => "Pas en ligne : aucun lot en stock, ni prix en ligne",
                MotifNonPublie.LotsSansPrix => "Pas en ligne : lots sans prix de vente",
                _ => null
            };
        }
        private void OnGridFlagChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not ParapharmacieSetDto dto) return;

            // ══ Vitrine : bouton « EnLigne » de la grille ══
            if (e.PropertyName == nameof(ParapharmacieSetDto.EnLigne))
            {
                // Chargement de l'état depuis la base : rien à enregistrer.
                if (_suppressVitrinePersist) return;
                // Publication depuis la grille : le prix en ligne est remis à vide.
                if (dto.EnLigne) dto.PrixEnLigne = null;
                _ = PersistVitrineAsync(dto);
                return;
            }

            // ══ Vitrine : prix en ligne saisi dans la grille ══
            if (e.PropertyName == nameof(ParapharmacieSetDto.PrixEnLigne))
            {
                if (!_suppressVitrinePersist) _ = PersistVitrineAsync(dto);
                return;
            }

            // ══ Marge minimum : persistance de la saisie directe ══
            if (e.PropertyName == nameof(ParapharmacieSetDto.MargeMinimumPourcent))
            {
                if (!_suppressMargePersist) _ = PersistMargeMinimumAsync(dto);
                return;
            }

            // ══ Nb Unités : persistance de la saisie directe ══
            if (e.PropertyName == nameof(ParapharmacieSetDto.NbUnites))
            {
                // Unit counts have no suppression flag, so every change to NbUnites is written.
                _ = PersistNbUnitesAsync(dto.Id, dto.NbUnites);
                return;
            }

            // Any other property, such as IsSelected, is ignored. For the two flags, both current
            // values are sent together whichever one changed.
            if (e.PropertyName != nameof(ParapharmacieSetDto.Expirable) &&
                e.PropertyName != nameof(ParapharmacieSetDto.GereLot)) return;

            // Once this line is reached, only Expirable or GereLot changed.
            _ = PersistFlagsAsync(dto.Id, dto.Expirable, dto.GereLot);
        }

        /// <summary>Enregistre l'état boutique (EnLigne + PrixEnLigne) d'une ligne puis
        /// recalcule sa pastille Boutique. Silencieux.</summary>
        private async Task PersistVitrineAsync(ParapharmacieSetDto dto)
        {
            try
            {
                await _produitsRepository.SetVitrineAsync(dto.Id, dto.EnLigne, dto.PrixEnLigne);
                // The shop label is recomputed from the new diagnosis after the save.
                await RafraichirEtatsBoutiqueAsync(new[] { dto });
            }
            catch
            {
            }
        }

        /// <summary>Bandeau « Boutique en ligne » : publie / retire la sélection de la grille
        /// (EnLigne). Mise à jour immédiate pour les lignes déjà projetées ; la pastille
        /// Boutique (EtatBoutique) est recalculée ensuite.</summary>
        private async Task AppliquerVitrineSelectionAsync(bool publie)
        {
            // Only rows in the current projection can be selected, so only those can be published
            // or withdrawn.
            var selection = ProjectedEntities.OfType<ParapharmacieSetDto>().Where(d => d.IsSelected).ToList();
            if (selection.Count == 0)
            {
                MessageBox.Show(
                    publie
                        ? "Cochez d'abord, dans la liste, les produits à publier (colonne « Sélection »)."
                        : "Cochez d'abord, dans la liste, les produits à retirer (colonne « Sélection »).",
                    publie ? "Publier la sélection" : "Retirer la sélection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                // The database is updated in one bulk call before any row changes. If that call
                // throws, the rows stay as they were and the user sees the error.
                await _produitsRepository.SetVitrinePublieBulkAsync(selection.Select(d => d.Id), publie);
                // The flag keeps each EnLigne write from starting its own save and from clearing
                // PrixEnLigne.
                _suppressVitrinePersist = true;
                try
                {
                    foreach (var dto in selection)
                    {
                        dto.EnLigne = publie;
                        dto.IsSelected = false; // traitement fait : coche retirée
                    }
                }
                finally { _suppressVitrinePersist = false; }
                // Re-applying the filter reads the ids again and refreshes the grid, so withdrawn
                // rows drop out of the list.
                if (EnLigneSeulement)
                {
                    // Vue filtrée « en ligne » : le retrait doit sortir immédiatement de la liste.
                    await ApplyEnLigneFiltreAsync(true);
                }
                else
                {
                    await RafraichirEtatsBoutiqueAsync(selection);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Échec de l'opération : " + ex.Message,
                    "Boutique en ligne", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Enregistre les flags Expirable/GereLot dès qu'ils changent, sans passer
        /// par le bouton Save. Silencieux : la pastille change déjà d'état, un dialog serait
        /// du bruit.</summary>
        private async Task PersistFlagsAsync(Guid produitId, bool expirable, bool gereLot)
        {
            try
            {
                using var ctx = _dbContextFactory();
                // The product is loaded as a tracked entity, so changing its properties and
                // calling SaveChangesAsync writes them.
                var p = await ctx.Set<ParapharmacieSet>()
                    .FirstOrDefaultAsync(x => x.Id == produitId);
                if (p is null) return;
                // If the stored values already match, the save is skipped.
                if (p.Expirable == expirable && p.GereLot == gereLot) return;
                p.Expirable = expirable;
                p.GereLot = gereLot;
                await ctx.SaveChangesAsync();
            }
            catch { }
        }
        private async Task PersistNbUnitesAsync(Guid produitId, int nbUnites)
        {
            try
            {
                using var ctx = _dbContextFactory();
                // The {0} and {1} placeholders are sent to the database as parameters, and the
                // statement updates one row by Id without loading the entity.
                await ctx.Database.ExecuteSqlRawAsync(
                    "UPDATE \"ExternalDBs\".\"Boutique.Produit\" SET \"NbUnites\" = {0} WHERE \"Id\" = {1}",
                    nbUnites, produitId);
            }
            catch { }
        }

        private async Task LoadFabricantsAsync()
        {
            var fabricants = await _fabricantRepository.GetAllAsync();
            // The collection is bound to the UI, so it is refilled on the dispatcher, sorted by
            // name.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Fabricants.Clear();
                foreach (var f in fabricants.OrderBy(x => x.Nom))
                    Fabricants.Add(f);
            });
        }
        protected override void OnAfterUpdateCompleted()
        {
            // The base call fills T2s. The flag then lets the category be taken from the first
            // join row without reloading, which would wipe those rows. A product with no attribute
            // rows ends up with a null category.
            base.OnAfterUpdateCompleted(); // 👈 gestion de la jointure
            _suppressCategorieReload = true;
            try
            {
                SyncAttributsFromT2s();
                SelectedCategorieId = T2s.FirstOrDefault()?.CategorieAttributSet?.CategorieId;
            }
            finally
            {
                _suppressCategorieReload = false;
            }
        }
        private async Task LoadCategoriesFKsAsync()
        {
            var cats = await _categorieRepository.GetAllAsync();
            Application.Current.Dispatcher.Invoke(() =>
            {
                CategoriesFKs.Clear();
                // Each category becomes an Id/Value pair; the name is raised again because a
                // category selected before this list loaded showed as empty.
                foreach (var c in cats) CategoriesFKs.Add(new() { Id = c.Id, Value = c.Nom });
                RaisePropertyChanged(nameof(SelectedCategorieName));
            });
        }

        private async Task LoadAttributsForCategorieAsync(int? categorieId)
        {
            // Each call takes a new version number. If the category changes from A to B before A's
            // query returns, A's result fails the check below and is dropped.
            var version = ++_categorieLoadVersion;
            // Marquer pour suppression les T2 déjà persistés
            var toRemove = T2s.Where(j => j.Id > 0).ToList();
            foreach (var j in toRemove)
                TempRemoved.Add(j);
            AttributsForCategory.Clear();
            T2s.Clear();
            // The lists are cleared before this check, so clearing the category or choosing a
            // non-positive id leaves the product with no attributes.
            if (!categorieId.HasValue || categorieId <= 0) return;
            var catId = categorieId.Value;
            // Loads the one category whose id matches, including its CategorieAttributs and each
            // one's AttributSet.
            var cat = (await _categorieRepository.GetOffsetPaginatedResultsAsync(
                c => c.Id == catId,
                string.Empty,
                1,
                0,
                nameof(CategorieSet.CategorieAttributs),
                $"{nameof(CategorieSet.CategorieAttributs)}.{nameof(CategorieAttributSet.AttributSet)}")).FirstOrDefault();
            // The version check is done after the await, because a newer selection may have
            // cleared and refilled the lists in the meantime.
            if (version != _categorieLoadVersion || cat?.CategorieAttributs is null) return;
            foreach (var ca in cat.CategorieAttributs.OrderBy(ca => ca.Order))
            {
                AttributsForCategory.Add(ca);
                // Each attribute of the category, in its Order, gets a new join row for the
                // current product with an empty value.
                T2s.Add(new ParapharmacieCategorieAttributSet
                {
                    CategorieAttributSetId = ca.Id,
                    ProduitId = Entity.Id,
                    Valeur = string.Empty,
                    CategorieAttributSet = ca
                });
            }
        }
        // Synchronise AttributsForCategory avec le contenu actuel des T2s
        private void SyncAttributsFromT2s()
        {
            AttributsForCategory.Clear();
            // Rows without a CategorieAttributSet are left out, and a missing Order sorts as 0.
            foreach (var j in T2s.OrderBy(j => j.CategorieAttributSet?.Order ?? 0))
                if (j.CategorieAttributSet is not null)
                    AttributsForCategory.Add(j.CategorieAttributSet);
        }
        private bool _suppressCategorieReload;
        private int _categorieLoadVersion;

        /// <summary>
        /// Used after New and Cancel; the flag keeps the null id from clearing T2s or queuing
        /// removals.
        /// </summary>
        private void ResetCategorie()
        {
            _suppressCategorieReload = true;
            try
            {
                SelectedCategorieId = null;
                AttributsForCategory.Clear();
            }
            finally
            {
                _suppressCategorieReload = false;
            }
        }
        private void OpenPhotoSubmission()
        {
            var parameters = new DialogParameters();
            // When the dialog calls this callback, the grid refresh is sent to the UI thread.
            parameters.Add("onProductSaved", () =>
            {
                // Le contexte est déjà commité → refresh direct
                Application.Current.Dispatcher.Invoke(() => RefreshCommand.Execute());
            });

            // The dialog's result is ignored; the grid refreshes only through the callback.
            _dialogService.ShowDialog("PhotoSubmissionView", parameters, _ => { }, "MessageBoxView");
        }
        /// <summary>
        /// async void because it is a command handler with no caller to await it;
        /// AppliquerVitrineSelectionAsync catches its own errors around the bulk update.
        /// </summary>
        private async void PublierSelection()
        {
            await AppliquerVitrineSelectionAsync(true);
        }
        private async void RetirerSelection()
        {
            await AppliquerVitrineSelectionAsync(false);
        }
    }
}
