using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows.Input;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.DependenciesUpdater;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Lots;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Modules.Stock;
using DalvoNo.Modules.Stock.LigneEntrees;
using DbContext = Microsoft.EntityFrameworkCore.DbContext;

namespace DalvoNo.Modules.Sorties.LignesSorties
{
    public class LigneSortieViewModel<T> : EntityViewModel<T> where T : LigneSortieSet, new()
    {
        private SortieBase sortieSet;
        private readonly Prism.Services.Dialogs.IDialogService _dialogService;
        public bool SaveIfSortieIdIsDefined;
        public event EventHandler<PropertyChangedEventArgs> TotalsUpdateRequested;
        public event EventHandler InputRequested;
        private InteractionSeverity severiteMax;
        private bool hasRetour;
        private bool hasManualAdd;
        private bool hasStock;
        private bool hasBonus;
        private bool hasBeenModified;
        private bool _isSyncingPosologie;

        // Coalescence des sauvegardes : une ligne n'est sauvegardée qu'après
        // un arrêt de frappe de DelaiMs millisecondes.
        private const int DelaiMs = 300;
        /// <summary>
        /// Keyed by line Id, so the latest instance of a line overwrites earlier pending ones.
        /// </summary>
        private readonly ConcurrentDictionary<int, T> _lignesASauver = new();
        private readonly SemaphoreSlim _porteSauvegarde = new(1, 1);
        private CancellationTokenSource? _debounceSauvegarde;
        private static BlocagesVenteRepository? _blocages;



        public bool BloquerVentePerime { get; set; }

        /// <summary>Vrai si l'affichage des interactions DCI est activé dans les paramètres
        /// et que la formule de l'officine inclut le module « interactions-dci ».</summary>
        private static bool InteractionsDciActives =>
            ParametresCache.Current?.AfficherInteractionsDci == true && FormuleOfficine.Inclut("interactions-dci");

        public bool BloquerVenteRupture { get; set; }

        /// <summary>Autorise la saisie au détail (vrac) : réservée aux lignes de sortie libres.</summary>
        protected virtual bool VracAutorise => typeof(T) == typeof(LigneSortieLibreSet);

        /// <summary>
        /// Active la zone de paramètres de facturation Chifa dans la vue de saisie.
        /// Faux par défaut.
        /// </summary>
        public virtual bool ShowChifaInvoiceOptions => false;

        /// <summary>
        /// Vrai pendant le rafraîchissement du payeur selon la ligne
        /// d'ordonnance courante.
        /// </summary>
        public virtual bool IsRefreshingChifa => true;

        /// <summary>
        /// Affiche la recherche de lots. Vrai par défaut.
        /// </summary>
        public virtual bool ShowLotSearch => true;

        /// <summary>
        /// Affiche l'action d'envoi de la vente vers Chifa. Faux par défaut.
        /// </summary>
        public virtual bool ShowEnvoyerVersChifa => false;

        public ICommand EnvoyerVersChifaCommand { get; protected set; }

        private async void OnParametresSaved()
        {
            // A snapshot is taken so refreshing the quantity lock cannot change the sequence being
            // enumerated.
            foreach (var ls in ProjectedEntities?.OfType<LigneSortieSet>().ToList() ?? [])
                ls.RafraichirVerrouQte();

            // Interactions activées mais cache pas encore chargé : on le charge.
            if (VerifierInteractions && InteractionsDciActives && !DciInteractionsCache.EstCharge)
            {
                // A load failure leaves the cache unloaded. The recalculation below still runs and
                // finds no alerts if the cache is empty.
                try { await DciInteractionsCache.ChargerAsync(); } catch { /* échec de chargement ignoré */ }
            }

            RecalculerInteractions();
        }


        /// <summary>
        /// Active la détection des interactions médicamenteuses sur ce panier.
        /// </summary>
        public bool VerifierInteractions { get; set; }

        /// <summary>Interactions actuellement détectées dans le panier.</summary>
        public ObservableCollection<InteractionAlerte> InteractionsDetectees { get; } = [];

        public bool HasInteractions => InteractionsDetectees.Count > 0;

        /// <summary>Sévérité maximale des interactions du panier.</summary>
        public InteractionSeverity SeveriteMax
        {
            get => severiteMax;
            private set => SetProperty(ref severiteMax, value);
        }

        private void RecalculerInteractions()
        {
            // When detection is off in this basket or in settings, any shown alerts are cleared
            // rather than left stale.
            if (!VerifierInteractions || !InteractionsDciActives)
            {
                ViderInteractions();
                return;
            }

            var alertes = InteractionsPanier.Detecter(ProjectedEntities.OfType<LigneSortieSet>());
            if (alertes.Count == 0)
            {
                ViderInteractions();
                return;
            }

            AppliquerInteractions(alertes);
        }

        /// <summary>
        /// Remplace le contenu de la collection uniquement si le résultat a
        /// réellement changé : sinon <c>ItemsControl</c> recréerait ses conteneurs
        /// à chaque touche frappée dans le panier. On ne notifie qu'une fois.
        /// </summary>
        private void AppliquerInteractions(IReadOnlyList<InteractionAlerte> alertes)
        {
            // The list is treated as unchanged only if the same interactions appear in the same
            // order. A reordering still rebuilds it.
            if (InteractionsDetectees.Count == alertes.Count)
            {
                bool identiques = true;
                for (int i = 0; i < alertes.Count && identiques; i++)
                {
                    InteractionAlerte actuelle = InteractionsDetectees[i], voulue = alertes[i];
                    identiques = actuelle.InteractionId == voulue.InteractionId
                        && actuelle.ProduitA == voulue.ProduitA
                        && actuelle.ProduitB == voulue.ProduitB;
                }
                if (identiques) return;
            }

            InteractionsDetectees.Clear();
            foreach (InteractionAlerte interaction in alertes) InteractionsDetectees.Add(interaction);
            // SeveriteMax is taken from the first alert. The caller never passes an empty list.
            SeveriteMax = alertes[0].Severity;
            RaisePropertyChanged(nameof(HasInteractions));

            // Recommandation / Explication : résolues à la demande.
            foreach (InteractionAlerte interaction in alertes) _ = interaction.ChargerDetailAsync();
        }

        /// <summary>Hook de recalcul des alertes visibles à l'écran
        /// — no-op au niveau de base : les VM concrètes override pour leurs alertes.</summary>
        protected virtual void RecalculerAlertesEcran()
        {
        }

        private void ViderInteractions()
        {
            // Returning early avoids raising HasInteractions on every keystroke when there is
            // nothing to clear.
            if (InteractionsDetectees.Count == 0)
                return;

            InteractionsDetectees.Clear();
            RaisePropertyChanged(nameof(HasInteractions));
        }


        public LigneSortieViewModel(Repository<T> repository,
            LigneStockMultiLevelSearchViewModel multiLevelSearchViewModel,
            LigneEntreeRetourMultiLevelSearchViewModel retourMultiLevelSearchViewModel,
            Prism.Events.IEventAggregator eventAggregator,
            Prism.Services.Dialogs.IDialogService dialogService)
            : base(repository, l => l.Id)
        {
            _dialogService = dialogService;
            MultiLevelSearchViewModel = multiLevelSearchViewModel;
            RetourMultiLevelSearchViewModel = retourMultiLevelSearchViewModel;
            if (MultiLevelSearchViewModel is not null)
                MultiLevelSearchViewModel.TL2SelectedItemEvent += (s, e) => _ = OnTL2SelectedItemEventHandler(s, e);
            if (RetourMultiLevelSearchViewModel is not null)
                RetourMultiLevelSearchViewModel.TL2SelectedItemEvent += OnTL2RetourSelectedItemEventHandler;
            eventAggregator?.GetEvent<Configurations.Parametres.ParametresSavedEvent>().Subscribe(OnParametresSaved);

            // Sale defaults: any picked lot is taken, an expired one is refused and interactions
            // are checked. The stock screens (expired, damaged, exchanges) switch them off.
            OperationPredicate = _ => true;
            BloquerVentePerime = true;
            VerifierInteractions = true;
            // Loads the interaction cache as a settings save does (nothing else loads it).
            OnParametresSaved();

            RemoveLigneSortieCommand = new AppCommand<T>(async l => await RemoveLigneSortieActionAsync(l));
            ToggleVracCommand = new AppCommand<T>(ToggleVrac);
            RemoveAllCommand = new AppCommand(RemoveAllAction);
            ProjectedEntities.CollectionChanged += EntitiesCollectionChangedHandler;

            LigneSortieRembourseViewSource = new CollectionViewSource { Source = ProjectedEntities };
            LigneSortieRembourseViewSource.Filter += (_, e) => e.Accepted = RembourseFilter(e.Item);
            LigneSortieNonRembourseViewSource = new CollectionViewSource { Source = ProjectedEntities };
            LigneSortieNonRembourseViewSource.Filter += (_, e) => e.Accepted = !RembourseFilter(e.Item);

            CurrentProjector = ligneSortie => new T
            {
                Id = ligneSortie.Id,
                Qte = ligneSortie.Qte,
                PrixVente = ligneSortie.PrixVente,
                PrixAchat = ligneSortie.PrixAchat,
                TotalVente = ligneSortie.TotalVente,
                Marge = ligneSortie.Marge,
                SortieId = ligneSortie.SortieId,
                LigneEntreesId = ligneSortie.LigneEntreesId,
                IsVrac = ligneSortie.IsVrac,
                QteUnites = ligneSortie.QteUnites,
                PrixVrac = ligneSortie.PrixVrac,
                NbrUnitesParConditionnement = ligneSortie.NbrUnitesParConditionnement,
                ProduitId = ligneSortie.LigneEntreesSet.ProduitId,
                Produit = ligneSortie.LigneEntreesSet.Produit.NomCommercial,
                Lot = ligneSortie.LigneEntreesSet.Lot,
                Expiration = ligneSortie.LigneEntreesSet.Expiration,
                CodeBarre = ligneSortie.LigneEntreesSet.CodeBarre,
            };
        }

        public bool HasRetour { get => hasRetour; set => SetProperty(ref hasRetour, value); }
        public bool HasManualAdd { get => hasManualAdd; set => SetProperty(ref hasManualAdd, value); }

        public bool HasStock { get => hasStock; set => SetProperty(ref hasStock, value); }
        public bool HasBonus { get => hasBonus; set => SetProperty(ref hasBonus, value); }
        public LigneStockMultiLevelSearchViewModel MultiLevelSearchViewModel { get; set; }
        public LigneEntreeRetourMultiLevelSearchViewModel RetourMultiLevelSearchViewModel { get; set; }
        public SortieBase SortieSet { get => sortieSet; set => SetProperty(ref sortieSet, value); }

        protected void RaiseOnTotalsUpdateRequested(object sender, PropertyChangedEventArgs e)
        {
            TotalsUpdateRequested?.Invoke(this, e);
        }

        public AppCommand<T> RemoveLigneSortieCommand { get; set; }
        public AppCommand<T> ToggleVracCommand { get; set; }
        public AppCommand RemoveAllCommand { get; set; }

        /// <summary>Autorise le transfert du brouillon vers une autre instance. Faux par défaut.</summary>
        public virtual bool PeutTransfererVersInstance => false;
        public AppCommand<T> TransfererVersInstanceCommand { get; protected set; }

        public Func<LigneStockDto, bool> OperationPredicate { get; set; }

        public CollectionViewSource LigneSortieRembourseViewSource { get; set; }
        public CollectionViewSource LigneSortieNonRembourseViewSource { get; set; }



        public bool HasBeenModified { get => hasBeenModified; set => SetProperty(ref hasBeenModified, value); }

        /// <summary>
        /// Only Chifa lines marked reimbursed pass this filter. Any other line type is excluded.
        /// </summary>
        private bool RembourseFilter(object obj)
        {
            return obj is LigneSortieChifaSet ligneSortieSet && ligneSortieSet.IsRembourse is true;
        }

        public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            LigneSortiePorpertyChangedHandler(sender, e);
        }
        void RemoveAllAction()
        {
            // Lines are deleted from the database only when saving is enabled. The deletes are not
            // awaited.
            if (SortieSet is not null && SaveIfSortieIdIsDefined)
                foreach (var item in ProjectedEntities)
                {
                    T ls = _repository.GetById(item.Id);
                    if (ls != null) _ = _repository.DeleteAsync(ls);  // Fire-and-forget
                }
            ProjectedEntities.Clear();
        }

        private async Task RemoveLigneSortieActionAsync(T ligneSortieSet)
        {
            // The database delete is awaited first, and then the line leaves the basket.
            if (SortieSet is not null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
                await _repository.DeleteAsync(ligneSortieSet);

            ProjectedEntities.Remove(ligneSortieSet);
        }

        /// <summary>
        /// Supprime en base les lignes retirées du panier, puis recalcule
        /// les interactions, les alertes et les totaux.
        /// </summary>
        private void EntitiesCollectionChangedHandler(
            object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    // Only removals touch the database. Every change, whatever its kind, still
                    // recalculates alerts and totals below.
                    foreach (var ligneEntree in e.OldItems!)
                        if (ligneEntree is IPKable currentLigneEntreIPKable
                         && currentLigneEntreIPKable is BindableBase currentLigneEntreBindableBase)
                        {
                            var lg = _repository.GetById(currentLigneEntreIPKable.Id);
                            if (lg != null && SaveIfSortieIdIsDefined) _ = _repository.DeleteAsync(lg);
                        }
                    break;
            }

            RecalculerInteractions();
            RecalculerAlertesEcran();
            // An empty property name asks listeners to refresh all totals.
            TotalsUpdateRequested?.Invoke(this, new(string.Empty));
            // Focus goes back to input after any basket change.
            InputRequested?.Invoke(this, EventArgs.Empty);
        }

        protected static bool IsSameTraitementChifa(LigneSortieChifaSet a, LigneSortieChifaSet b)
            => TraitementChifa.EstMemeTraitement(a, b);

        /// <summary>
        /// Vrai si la durée de traitement est déduite de la quantité et de la posologie.
        /// Faux par défaut.
        /// </summary>
        protected virtual bool AdapteDureeSelonPosologie => false;

        protected List<LigneSortieChifaSet> RecalculerDureeAdapteeGroupe(LigneSortieChifaSet ligne)
        {
            List<LigneSortieChifaSet> modifiees = [];
            // The line itself is always included by reference, even if EstMemeTraitement does not
            // match it to itself.
            List<LigneSortieChifaSet> meme = [.. ProjectedEntities.OfType<LigneSortieChifaSet>()
                .Where(l => ReferenceEquals(l, ligne) || IsSameTraitementChifa(ligne, l))];

            int? duree = TraitementChifa.DureeAdaptee(
                meme.Select(l => (l.Qte, l.NbrUnitesParConditionnement)),
                ligne.NbrUnite,
                ligne.NbrFrequencePrise);

            // When no duration can be derived, no line changes and an empty list is returned.
            if (duree is not int dureeAdaptee) return modifiees;

            // Only lines whose duration actually differs are set and reported, so unchanged lines
            // raise no notifications.
            foreach (LigneSortieChifaSet l in meme.Where(l => l.Duree != dureeAdaptee))
            {
                l.Duree = dureeAdaptee;
                modifiees.Add(l);
            }

            return modifiees;
        }

        /// <summary>
        /// Recalcule la durée adaptée du groupe sans relancer la synchronisation
        /// de posologie déclenchée par les modifications qu'il produit.
        /// </summary>
        protected List<LigneSortieChifaSet> RecalculerDureeAdapteeGroupeSousGarde(LigneSortieChifaSet ligne)
        {
            _isSyncingPosologie = true;
            try
            {
                return RecalculerDureeAdapteeGroupe(ligne);
            }
            finally
            {
                _isSyncingPosologie = false;
            }
        }

        protected void RecalculerToutesLesDureesAdaptees()
        {
            // A snapshot is iterated because setting Duree can trigger handlers that touch the
            // collection.
            foreach (LigneSortieChifaSet ligne in ProjectedEntities.OfType<LigneSortieChifaSet>().ToList())
                RecalculerDureeAdapteeGroupe(ligne);
        }

        protected void SynchroniserPosologieTraitement(LigneSortieChifaSet source,
                                                      string propertyName,
                                                      bool dureeAdapteeSurQuantite = true)
        {
            // The guard stops recursion: setting properties on sibling lines raises
            // PropertyChanged, which comes back here.
            if (_isSyncingPosologie || source is null) return;

            bool posologieComptoir = AdapteDureeSelonPosologie;
            // Duration is derived only in counter-dosage mode and for a trigger property. When
            // dureeAdapteeSurQuantite is false, Qte and box-size changes are ignored and only
            // NbrUnite or NbrFrequencePrise recompute it.
            bool deriverDuree = posologieComptoir
                && DureeAdapteeTriggerNames.Contains(propertyName)
                && (dureeAdapteeSurQuantite
                    || propertyName == nameof(LigneSortieChifaSet.NbrUnite)
                    || propertyName == nameof(LigneSortieChifaSet.NbrFrequencePrise));
            if (deriverDuree)
                RecalculerDureeAdapteeGroupeSousGarde(source);

            if (!PosologiePropertyNames.Contains(propertyName)) return;
            // Dosage is copied to the group only from a complete source: posology present,
            // positive duration and unit count, and a form.
            if (!source.HasPosologie || source.Duree <= 0 || source.NbrUnite <= 0 || string.IsNullOrEmpty(source.Forme)) return;

            _isSyncingPosologie = true;
            try
            {
                foreach (LigneSortieChifaSet ligne in ProjectedEntities
                    .OfType<LigneSortieChifaSet>()
                    .Where(l => IsSameTraitementChifa(source, l)))
                {
                    ligne.NbrUnite = source.NbrUnite;
                    ligne.Forme = source.Forme;
                    ligne.NbrFrequencePrise = source.NbrFrequencePrise;
                    ligne.FrequencePrise = source.FrequencePrise;
                    if (!posologieComptoir) ligne.Duree = source.Duree; // posologie déclarée : même durée ; durée adaptée : chacune garde la sienne
                }
                // In counter-dosage mode durations are recomputed after the copy, because each
                // line's share depends on the new unit count and frequency.
                if (posologieComptoir) RecalculerDureeAdapteeGroupe(source);
            }
            finally
            {
                _isSyncingPosologie = false;
            }
        }

        protected virtual async void LigneSortiePorpertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (sender is LigneSortieChifaSet posologieTracked)
                SynchroniserPosologieTraitement(posologieTracked, e.PropertyName!);

            // Only lines already saved (Id > 0) on a saved sale (SortieId > 0) are queued. New
            // lines are persisted through other paths.
            if (sender is T ls && ls.Id > 0 && ls.SortieId > 0 && SaveIfSortieIdIsDefined)
            {
                // Coalescé : on mémorise seulement la dernière version de la
                // ligne. Plusieurs modifs rapides de la même ligne → 1 seul
                // envoi.
                _lignesASauver[ls.Id] = ls;
                PlanifierFlushLignes();
            }
            // Totals are refreshed on every change, whether or not a save is queued.
            TotalsUpdateRequested?.Invoke(this, e);
        }

        /// <summary>Relance le timer « j'arrête de taper » : chaque frappe
        /// repousse l'envoi réel (300 ms) de la ligne concernée.</summary>
        private async void PlanifierFlushLignes()
        {
            // Each change cancels the pending delay. Only the last change in a burst reaches the
            // flush.
            _debounceSauvegarde?.Cancel();
            // The local copy keeps this call's token, even if a newer call replaces the field
            // during the delay.
            CancellationTokenSource cts = _debounceSauvegarde = new();
            try
            {
                await Task.Delay(DelaiMs, cts.Token);
            }
            catch (TaskCanceledException)
            {
                return; // une frappe plus récente a relancé le timer
            }
            // This runs only if no newer change arrived within DelaiMs.
            await FlushLignesASauverAsync();
        }

        private async Task FlushLignesASauverAsync()
        {
            // Only one flush runs at a time, so two expired timers cannot update the same lines
            // concurrently.
            await _porteSauvegarde.WaitAsync();
            try
            {
                // Keys are copied first so lines queued during an await are left for the next
                // flush instead of changing the loop.
                foreach (int id in _lignesASauver.Keys.ToList())
                {
                    // Retrait atomique ; en cas d'échec, la ligne est remise
                    // pour être retentée au prochain flush.
                    if (!_lignesASauver.TryRemove(id, out T? ligne)) continue;
                    try
                    {
                        await _repository.UpdateAsync(ligne);
                    }
                    catch (DbUpdateConcurrencyException)
                    {
                        // Conflit de concurrence : ignoré silencieusement.
                    }
                    catch (Exception ex) when (RefusServeur.EstVenteBloquee(ex, out string message))
                    {
                        // Vente bloquée par le serveur : pas de retry, le message dit pourquoi.
                        AvertirBlocageVente(message);
                    }
                    catch (Exception)
                    {
                        // The line is put back under its id, but it is only sent again when a
                        // later edit schedules a flush or on Dispose.
                        _lignesASauver[id] = ligne; // retentée au prochain flush
                    }
                }
            }
            finally
            {
                _porteSauvegarde.Release();
            }
        }



        private async Task OnTL2SelectedItemEventHandler(object sender, SelectedItemEventArgs<LigneStockDto> e)
        {
            // OperationPredicate must be set before scanning. The checks run in order: expired,
            // stock, server-side block, then merge or add.
            if (e.SelectedItem is not null && OperationPredicate.Invoke(e.SelectedItem))
            {
                if (BloquerVentePerime && PeremptionHelper.EstPerime(e.SelectedItem.Expiration))
                {
                    AvertirLotPerime(e.SelectedItem);
                    return;
                }
                if (BloquerVenteRupture && StockInsuffisantPourUnScanDePlus(e.SelectedItem))
                {
                    AvertirRuptureStock(e.SelectedItem);
                    return;
                }

                // The block check runs after the cheaper local checks and only if they pass.
                string? refusBlocage = await RefusBlocageVenteAsync(e.SelectedItem);
                if (refusBlocage is not null)
                {
                    AvertirBlocageVente(refusBlocage);
                    return;
                }

                var lignes = FindExistingSaleLigne(e.SelectedItem);
                if (lignes is not null)
                {
                    UpdateLigneSortie(lignes);
                }
                else
                {
                    AddLigneSortie(e.SelectedItem);
                }
            }
        }

        private void AvertirLotPerime(LigneStockDto dto)
        {
            string date = dto.Expiration.HasValue ? $" depuis le {dto.Expiration.Value:dd/MM/yyyy}" : string.Empty;
            string message = $"Le produit « {dto.NomCommercial} » (lot {dto.Lot}) est périmé{date}. Vente refusée.";
            if (_dialogService is not null) _dialogService.ShowWarning(message);
            else System.Windows.MessageBox.Show(message, "Produit périmé",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Vrai si les unités déjà comptées dans le panier plus un scan de plus excéderaient
        /// le stock disponible du lot. Compte aussi les lignes pas encore sauvées en base,
        /// pour que deux scans rapides ne contournent pas la garde.
        /// </summary>
        private bool StockInsuffisantPourUnScanDePlus(LigneStockDto dto)
        {
            // A box size of zero or less is treated as 1 so the loose-unit fraction below never
            // divides by zero.
            int unitesParCond = dto.NbrUnitesParConditionnement > 0 ? dto.NbrUnitesParConditionnement : 1;
            // One loose scan is a fraction of a box. With 10 units per box it is 0.1; otherwise a
            // scan is one whole box.
            decimal uniteUnScan = DesireLigneVrac(dto) ? 1m / unitesParCond : 1m;
            // Counts only unsaved lines (Id 0) with a positive quantity for this lot. Return
            // lines, whose quantity is negative, never reduce the demand.
            decimal dejaDemande = ProjectedEntities.OfType<T>()
                .Where(ls => ls.LigneEntreesId == dto.Id && ls.Id == 0 && ls.Qte > 0m)
                .Sum(ls => ls.Qte);
            // The small tolerance absorbs decimal rounding from fractional scans. For example,
            // with 3 units per box each loose scan adds 1m/3, and three of them sum to 0.9999…,
            // not 1. Without it, the last unit of a lot could be refused.
            return dejaDemande + uniteUnScan > dto.Qte + 0.0001m;
        }

        /// <summary>
        /// Blocage de vente au scan : vérifie le blocage du lot puis du produit, en déduisant
        /// du stock le demandé du panier en cours (lignes non sauvées), vrac compris.
        /// Retourne le message de refus, ou null si la vente est permise.
        /// </summary>
        private async Task<string?> RefusBlocageVenteAsync(LigneStockDto dto)
        {
            SituationBlocageLot? situation;
            try
            {
                // Created once and shared by every instance because the field is static. It
                // resolves a context factory so each read can use its own context.
                _blocages ??= new BlocagesVenteRepository(ContainerLocator.Container.Resolve<Func<DbContext>>());
                situation = await _blocages.LireLotAsync(dto.Id);
            }
            catch (Exception)
            {
                // Lecture impossible : le serveur tranchera à la sauvegarde.
                return null;
            }
            // No blocking situation read for this lot means the sale is allowed.
            if (situation is null) return null;

            int unitesParCond = dto.NbrUnitesParConditionnement > 0 ? dto.NbrUnitesParConditionnement : 1;
            decimal uniteUnScan = DesireLigneVrac(dto) ? 1m / unitesParCond : 1m;
            List<T> lignesPanier = [.. ProjectedEntities.OfType<T>()
                .Where(ls => ls.Id == 0 && ls.Qte > 0m)];
            decimal demandeLot = lignesPanier.Where(ls => ls.LigneEntreesId == dto.Id).Sum(ls => ls.Qte);
            // Product-level demand sums every basket line whose lot belongs to the same product,
            // not only the scanned lot.
            decimal demandeProduit = lignesPanier
                .Where(ls => situation.LotsDuProduit.Contains(ls.LigneEntreesId))
                .Sum(ls => ls.Qte);

            // Stock passed to the rule is net of what the basket already asks. For example, lot
            // stock 5 with 4 unsaved in the basket leaves 1 available for this scan.
            return RegleBlocageVente.Refus(
                uniteUnScan,
                situation.BlocageLot, situation.StockLot - demandeLot,
                situation.BlocageProduit, situation.StockProduit - demandeProduit,
                situation.NomProduit, situation.CodeBarre);
        }

        private void AvertirBlocageVente(string message)
        {
            if (_dialogService is not null) _dialogService.ShowWarning(message);
            else System.Windows.MessageBox.Show(message, "Vente bloquée",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        private void AvertirRuptureStock(LigneStockDto dto)
        {
            MultiLevelSearchViewModel?.ShowToast(
                $"« {dto.NomCommercial} » — le stock de ce lot est épuisé.");
        }

        /// <summary>Vrai si le scan doit produire une ligne vrac : lot scanné à l'unité,
        /// vrac autorisé et lot réellement vendable au détail.</summary>
        protected bool DesireLigneVrac(LigneStockDto dto)
            => dto.ScannedAsVrac && VracAutorise && dto.IsVrac && dto.NbrUnitesParConditionnement > 1;

        protected virtual T FindExistingSaleLigne(LigneStockDto dto)
        {
            bool vrac = DesireLigneVrac(dto);
            // A scan merges only into a positive-quantity line for the same lot and the same unit
            // or box mode. Chifa lines also need to be reimbursed, so a non-reimbursed line never
            // absorbs scans.
            return ProjectedEntities.OfType<T>().FirstOrDefault(ls =>
                ls.LigneEntreesId == dto.Id
                && ls.Qte > 0
                && ls.IsVrac == vrac
                && (ls is not LigneSortieChifaSet chifa || chifa.IsRembourse));
        }

        protected virtual void UpdateLigneSortie(T ligneSortie)
        {
            try
            {
                // The quantity is reverted if the increment throws, so a failed setter leaves the
                // line as it was before the exception is rethrown.
                if (ligneSortie.IsVrac)
                    ligneSortie.QteUnites++;
                else
                    ligneSortie.Qte++;
            }
            catch (Exception)
            {
                if (ligneSortie.IsVrac)
                    ligneSortie.QteUnites--;
                else
                    ligneSortie.Qte--;

                throw;
            }
        }
        public virtual void AddLigneSortie(LigneStockDto ligneStockDto)
        {
            // NouveauCommand runs first, then Entity is replaced with the filled line.
            NouveauCommand.Execute();
            Entity = new()
            {
                LigneEntreesId = ligneStockDto.Id,
                Expiration = ligneStockDto.Expiration,
                Lot = ligneStockDto.Lot,
                PrixVente = ligneStockDto.PrixVente,
                Produit = ligneStockDto.NomCommercial,
                CodeBarre = ligneStockDto.CodeBarre,
                CodeDCI = ligneStockDto.CodeDCI,
                DciId = ligneStockDto.DciId,
                // Snapshot des avertissements DCI figés à l'ajout.
                DciWarnings = DciWarningHelper.GetWarnings(
                    ligneStockDto.DciGrossesse.GetValueOrDefault(), ligneStockDto.DciAllaitement.GetValueOrDefault(), ligneStockDto.DciPediatrie.GetValueOrDefault(),
                    ligneStockDto.DciSujetAge.GetValueOrDefault(), ligneStockDto.DciAlcool.GetValueOrDefault(),
                    ligneStockDto.DciInsuffisanceRenale.GetValueOrDefault(), ligneStockDto.DciInsuffisanceHepatique.GetValueOrDefault()),
                EstPsychotrope = ligneStockDto.EstPsychotrope,
                ProduitId = ligneStockDto.ProduitId
            }
            ;
            // These values are set again on base.Entity after the initializer, together with
            // fields the initializer leaves out.
            base.Entity.LigneEntreesId = ligneStockDto.Id;
            base.Entity.Expiration = ligneStockDto.Expiration;
            base.Entity.Lot = ligneStockDto.Lot;
            base.Entity.Produit = ligneStockDto.NomCommercial;
            base.Entity.CodeBarre = ligneStockDto.CodeBarre;
            base.Entity.NbrUnitesParConditionnement = ligneStockDto.NbrUnitesParConditionnement;
            // The loose-unit price is set only when loose sale is allowed and a box holds more
            // than one unit. It is zero when the lot is not sold loose.
            if (VracAutorise && ligneStockDto.NbrUnitesParConditionnement > 1)
                base.Entity.PrixVrac = ligneStockDto.IsVrac ? ligneStockDto.PrixVrac : 0m;
            base.Entity.PrixAchat = ligneStockDto.PrixAchat;
            base.Entity.SaisieManuelle = ligneStockDto.SaisieManuelle;

            // Lot scanné à l'unité et vendable en vrac : on bascule directement sur
            // la colonne Unités. Sinon, on saisit au conditionnement.
            bool enVrac = DesireLigneVrac(ligneStockDto);
            if (enVrac)
            {
                base.Entity.IsVrac = true;
                base.Entity.QteUnites = 1;
            }
            else
            {
                base.Entity.Qte = 1;
            }
            base.Entity.PrixVente = ligneStockDto.PrixVente;

            if (Entity is LigneSortieChifaSet chifaLigne)
            {
                chifaLigne.IsRembourse = true;
                chifaLigne.CodeCNAS = ligneStockDto.CodeCNAS;

                // Pré-remplissage posologique : reprend Duree/Forme/NbrUnite/FrequencePrise
                // de la première ligne du panier du même traitement qui porte une posologie.
                LigneSortieChifaSet? mostRecentPosologie = ProjectedEntities
                    .OfType<LigneSortieChifaSet>()
                    .FirstOrDefault(l => IsSameTraitementChifa(chifaLigne, l)
                        && l.HasPosologie
                        && l.Duree > 0
                        && l.NbrUnite > 0
                        && !string.IsNullOrEmpty(l.Forme));
                if (mostRecentPosologie is not null)
                {
                    chifaLigne.Duree = mostRecentPosologie.Duree;
                    chifaLigne.NbrUnite = mostRecentPosologie.NbrUnite;
                    chifaLigne.Forme = mostRecentPosologie.Forme;
                    chifaLigne.NbrFrequencePrise = mostRecentPosologie.NbrFrequencePrise;
                    chifaLigne.FrequencePrise = mostRecentPosologie.FrequencePrise;
                }
            }

            // On a saved sale the line is validated straight away. Otherwise it only joins the
            // in-memory collection.
            if (SortieSet is not null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
            {
                base.Entity.SortieId = SortieSet.Id;
                //add light weight entity
                ValiderCommand.Execute();
            }
            else
            {
                //add heavy weight entity
                ProjectedEntities.Add(base.Entity);
            }

            // Restauration : Qte déclenche un recalcul de QteUnites avec une valeur stale.
            if (enVrac)
            {
                base.Entity.QteUnites = 1;
                // Qte is recomputed from QteUnites with the shared updater. For example, 1 unit
                // out of 10 per box gives 0.1.
                base.Entity.Qte = PropertyUpdater<LigneSortieSet>.Functions[nameof(LigneSortieSet.Qte)](Entity);
            }
            else
            {
                base.Entity.Qte = 1;
            }

            // The new line changes its group's total quantity, so durations are recomputed for the
            // whole treatment.
            if (Entity is LigneSortieChifaSet nouvelleLigneChifa && AdapteDureeSelonPosologie)
                RecalculerDureeAdapteeGroupe(nouvelleLigneChifa);

        }

        public virtual void ToggleVrac(T ligneSortie)
        {
            if (ligneSortie is null || !VracAutorise || !ligneSortie.VracDisponible) return;

            // The sign is kept so a return line stays negative. For example, Qte -3 switched to
            // units becomes QteUnites -1.
            int signe = ligneSortie.Qte < 0 ? -1 : 1;

            if (ligneSortie.IsVrac)
            {
                ligneSortie.IsVrac = false;
                // Switching back to boxes resets to one box, or minus one for a return, and loses
                // the unit count.
                ligneSortie.QteUnites = 0;
                ligneSortie.Qte = signe;
            }
            else
            {
                ligneSortie.IsVrac = true;
                ligneSortie.QteUnites = signe;
            }
        }
        private void OnTL2RetourSelectedItemEventHandler(object sender, SelectedItemEventArgs<LigneStockDto> e)
        {
            if (e.SelectedItem is null) return;

            // Garde : on ne peut pas retourner plus que ce qui a été sorti
            // (pas de limite si la quantité sortie est inconnue).
            decimal qteSortie = e.SelectedItem.QteSortie > 0m ? e.SelectedItem.QteSortie : decimal.MaxValue;
            decimal qteRetournee = ProjectedEntities
                .OfType<T>()
                .Where(ls => ls.LigneEntreesId == e.SelectedItem.Id && ls.Qte < 0)
                .Sum(ls => -ls.Qte);

            // For example, with 2 sold and 2 already returned, another scan does nothing.
            if (qteRetournee >= qteSortie) return;

            // On réutilise une ligne retour existante pour la MÊME origine ET la même nature
            // (conditionnement vs unité). Sinon on crée une nouvelle ligne. Sans ce cloisonnement,
            // toutes les lignes retour existantes seraient basculées en unité dès qu'un retour
            // coche "Vrac", ce qui casse le calcul de QteEnStock et la partie du montant en conditionnement.
            bool retourVrac = DesireLigneVrac(e.SelectedItem);

            T? existingRetour = ProjectedEntities
                .OfType<T>()
                .FirstOrDefault(ls => ls.LigneEntreesId == e.SelectedItem.Id
                                   && ls.Qte < 0
                                   && ls.IsVrac == retourVrac);
            if (existingRetour is not null)
            {
                // Return quantities are negative, so one more returned item is a decrement.
                if (existingRetour.IsVrac)
                    existingRetour.QteUnites--;
                else
                    existingRetour.Qte--;
            }
            else
            {
                NouveauCommand.Execute();
                Entity.Produit = e.SelectedItem.NomCommercial;
                Entity.LigneEntreesId = e.SelectedItem.Id;
                Entity.Expiration = e.SelectedItem.Expiration;
                Entity.Lot = e.SelectedItem.Lot;
                if (VracAutorise && e.SelectedItem.NbrUnitesParConditionnement > 1)
                {
                    Entity.NbrUnitesParConditionnement = e.SelectedItem.NbrUnitesParConditionnement;
                    Entity.PrixVrac = e.SelectedItem.IsVrac ? e.SelectedItem.PrixVrac : 0m;
                }
                Entity.PrixAchat = e.SelectedItem.PrixAchat;
                if (retourVrac)
                {
                    Entity.IsVrac = true;
                    // A new return starts at minus one unit or minus one box.
                    Entity.QteUnites = -1;
                }
                else
                {
                    Entity.Qte = -1;
                }
                Entity.PrixVente = e.SelectedItem.PrixVente;

                // As for sales, a return on a saved sale is validated at once; otherwise it stays
                // in memory.
                if (SortieSet is not null && SortieSet.Id > 0 && SaveIfSortieIdIsDefined)
                {
                    Entity.SortieId = SortieSet.Id;
                    //add light weight entity
                    ValiderCommand.Execute();
                }
                else
                {
                    //add heavy weight entity
                    ProjectedEntities.Add(Entity);
                }
            }

            RetourApplique(e.SelectedItem, retourVrac);
        }

        /// <summary>Hook appelé après la décrémentation ou la création d'une ligne retour. Permet aux VM
        /// concrètes de faire une action complémentaire. No-op par défaut.</summary>
        protected virtual void RetourApplique(LigneStockDto lot, bool enVrac) { }

        public override void Dispose()
        {
            GC.SuppressFinalize(this);
            // Clearing the event first keeps the flush below from raising totals on a closing
            // view.
            TotalsUpdateRequested = null;
            // The pending delay is cancelled and queued lines are flushed now. The flush is not
            // awaited before the base disposal.
            _debounceSauvegarde?.Cancel();
            if (!_lignesASauver.IsEmpty) _ = FlushLignesASauverAsync();
            base.Dispose();
        }

        /// <summary>
        /// These properties form the dosage copied across one treatment.
        /// </summary>
        private static readonly string[] PosologiePropertyNames
            = [nameof(LigneSortieChifaSet.Duree), nameof(LigneSortieChifaSet.NbrUnite), nameof(LigneSortieChifaSet.Forme),
               nameof(LigneSortieChifaSet.NbrFrequencePrise), nameof(LigneSortieChifaSet.FrequencePrise)];

        /// <summary>
        /// Changes to any of these alter the duration a quantity covers.
        /// </summary>
        private static readonly string[] DureeAdapteeTriggerNames
            = [nameof(LigneSortieChifaSet.NbrUnite), nameof(LigneSortieChifaSet.NbrFrequencePrise),
               nameof(LigneSortieChifaSet.Qte), nameof(LigneSortieChifaSet.NbrUnitesParConditionnement)];
    }
}
