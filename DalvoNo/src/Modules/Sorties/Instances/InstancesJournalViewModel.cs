using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Services.Dialogs;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Instances.ProduitsManquants;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;
using System.Windows.Controls;
using System.Windows.Data;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Historique;
using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Sorties.Instances
{
    // Journal des instances — journal des sorties (Stock.EntityJournal<SortieVenteChifaSet>) limité aux instances :
    // dépliage des lignes, solde partiel (visa RequireIdentity), filtre prévisionnel sur la date de signature
    // et transfert de ligne par glisser-déposer (contrat ILigneTransferTarget → drop = Accept).
    public partial class InstancesJournalViewModel : DalvoNo.Modules.Stock.EntityJournal<SortieVenteChifaSet>, ILigneTransferTarget
    {
        private readonly Repository<LigneSortieChifaSet> _ligneSortieRepository;
        private readonly Repository<ProduitsManquantsSet> _produitsManquantsRepository;
        private LigneSortieChifaInstanceViewModel _ligneSortieViewModel;
        private readonly ProduitsManquants.ProduitsManquantsViewModel _produitsManquantsViewModel;
        private readonly IDialogService _dialogService;
        private readonly SortieVenteChifaRepository _sortieVenteChifaRepository;
        private readonly VoiceNoteRepository _voiceNoteRepository;
        private readonly VoiceNotePlaybackController _playback;
        private readonly ICriticalActionGate _gate;
        
        public ICommand GetLigneSortiesCommand { get; }
        public ICommand SolderInstanceCommand { get; }
        /// <summary>
        /// Returns at once when no entry is selected or no repository was injected, so the dialog
        /// never opens without something it can settle.
        /// </summary>
        private async Task SolderInstanceActionAsync(SortieInstanceJournalEntity entite)
        {
            if (entite is null || _sortieVenteChifaRepository is null) return;

            var parameters = new Prism.Services.Dialogs.DialogParameters
            {
                { "sortieId", entite.Id },
                { "client", entite.Client }
            };
            _dialogService.ShowDialog("SolderInstanceDialogView", parameters, async r =>
            {
                // Anything other than OK, including closing the window, leaves the instance
                // untouched.
                if (r.Result != ButtonResult.OK) return;
                // The identity check runs after the dialog is confirmed, so cancelling never asks
                // for a visa; when no gate is injected the settlement goes ahead with no check.
                if (_gate is not null && !_gate.RequireIdentity("Instances", "Solder")) return;
                var selections = r.Parameters.GetValue<List<SortieVenteChifaRepository.LigneSoldeSelection>>("selections");
                try
                {
                    // A null result means every line was served; otherwise it is the id of the new
                    // instance that carries the remainder. The cash session id falls back to 0
                    // when no session is open.
                    var restantId = await _sortieVenteChifaRepository.SolderPartiellementAsync(entite.Id, selections, Modules.Principal.PrincipalViewModel.SessionCaisse?.Id ?? 0);
                    _dialogService.ShowSuccess(restantId is null
                        ? "Instance soldée intégralement."
                        : $"Instance soldée — le reste part sur une nouvelle instance (n° {restantId}).", "Succès");
                }
                catch (InvalidOperationException iex) { _dialogService.ShowWarning(iex.Message, "Avertissement"); }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException dbEx) { _dialogService.ShowError(dbEx.InnerException?.Message ?? dbEx.Message, "Erreur"); }
                finally { RefreshCommand.Execute(); }
            }, "MessageBoxView");
        }

        public DelegateCommand<VoiceNoteListItem> PlayVoiceNoteCommand { get; }
        public DelegateCommand<VoiceNoteListItem> StopVoiceNoteCommand { get; }
        public DelegateCommand<VoiceNoteListItem> VitesseVoiceNoteCommand { get; }

        // Vue source dédiée au journal (EntityJournalView) — miroir de l'onglet InstancesView.
        public CollectionViewSource InstancesParClientViewSource { get; }

        // Synthèse en haut du journal — état du jour des instances déjà projetées.
        public string Synthese => EtatInstance.Synthese(
            ProjectedEntities.OfType<SortieInstanceJournalEntity>().Select(e => e.Faits), DateTime.Today);

        // Synthèse des montants du journal, distincte de Synthese (qui reste l'état d'aujourd'hui).
        public string SyntheseMontant => EtatInstance.SyntheseMontant(ProjectedEntities.OfType<SortieInstanceJournalEntity>().Select(e => e.Faits));

        private bool _signaturePrevueArrivee;
        // Bascule en prévisionnel (arrivée) — filtre sur DatePrevueSignature (<= fin de journée).
        public bool SignaturePrevueArrivee
        {
            get => _signaturePrevueArrivee;
            set
            {
                // Nothing is refiltered or reloaded when the value has not actually changed.
                if (!SetProperty(ref _signaturePrevueArrivee, value)) return;
                AppliquerFiltreSignature();
                RefreshCommand.Execute();
            }
        }

        private void AppliquerFiltreSignature()
        {
            // The same predicate goes both to the search and to the refresh, so a search and a
            // refresh return the same set.
            var p = PredicatCourant();
            SearchViewModel.InjectedAndPredicate = p;
            RefreshPredicate = p;
        }

        // Non-arrivé : prédicat d'instance existant, inchangé.
        // Prévu à l'arrivée : isolé en méthode statique testable (IsInstance, non soldé, toute date ≤ aujourd'hui
        // fin de journée).
        private Expression<Func<SortieVenteChifaSet, bool>> PredicatCourant()
            => _signaturePrevueArrivee ? PredicatSignatureArrivee() : InstancesViewModel.InstancePredicate;

        internal static Expression<Func<SortieVenteChifaSet, bool>> PredicatSignatureArrivee()
        {
            // Last tick of today: on the 5th at 14:00 this is 23:59:59.9999999 on the 5th, so any
            // signature planned for that day still matches.
            var finDeJournee = DateTime.Today.AddDays(1).AddTicks(-1);
            // Instances with no planned signature date are left out of the forecast view.
            return s => s.IsInstance && !s.IsInstanceReglee && s.DatePrevueSignature != null && s.DatePrevueSignature <= finDeJournee;
        }

        // Déplié inline dans l'instance — chargé une fois, puis réutilisé (lignes / manquants / voix / historique).
        // L'historique est présenté en résumé compté plutôt qu'en lignes brutes.
        private async Task GetLigneSortiesBySortieActionAsync(SortieInstanceJournalEntity sortieVenteSet)
        {
            if (sortieVenteSet is null) return;
            // Only an instance with no loaded lines is fetched, so expanding it again does not
            // query the database again.
            if (sortieVenteSet.LigneSortieSets is null || sortieVenteSet.LigneSortieSets.Count == 0)
            {
                sortieVenteSet.LigneSortieSets = new List<LigneSortieSet>(
                    (await _ligneSortieRepository.GetOffsetPaginatedIPKablesAsync(
                        _ligneSortieViewModel.CurrentProjector, ls => ls.SortieId == sortieVenteSet.Id))
                        .OfType<LigneSortieSet>());
                sortieVenteSet.ProduitManquants = new List<ProduitsManquantsEntitiesProjection>(
                    (await _produitsManquantsRepository.GetOffsetPaginatedIPKablesAsync(
                        _produitsManquantsViewModel.CurrentProjector, p => p.SortieVenteId == sortieVenteSet.Id))
                        .OfType<ProduitsManquantsEntitiesProjection>());
                // Voice notes and history are loaded separately and may each fail without losing
                // the lines and missing products already loaded.
                try
                {
                    var notes = await _voiceNoteRepository.GetBySortieAsync(sortieVenteSet.Id);
                    sortieVenteSet.VoiceNotes = new List<Sorties.Instances.VoiceNotes.VoiceNoteListItem>(
                        notes.Select((n, idx) => Sorties.Instances.VoiceNotes.VoiceNoteListItem.From(n, idx + 1)));
                }
                catch { /* repli voix optionnel — l'instance reste affichable sans notes */ }
                try
                {
                    var groupes = await new SortieEvenementsRepository().HistoriqueAsync(sortieVenteSet.Id);
                    sortieVenteSet.HistoriqueResume = SortieInstanceJournalEntity.ResumerHistorique(groupes);
                }
                catch { /* repli historique optionnel — l'instance reste affichable sans résumé */ }
            }
        }

        private async Task UpdateInstanceActionAsync(IPKable sortieVente)
        {
            var p = new NavigationParameters { { "Id", sortieVente.Id } };
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "InstancesView", p);
            });
        }

        // ILigneTransferTarget — glisser une ligne vers une autre instance.
        public bool CanAccept(object ligne, object source, object target)
            => ligne is LigneSortieChifaSet l
               && l.Id > 0
               && target is SortieInstanceJournalEntity t
               && l.SortieId != t.Id;

        public void Accept(object ligne, object source, object target)
        {
            // Repeats the CanAccept checks, so a drop the target would have refused does nothing.
            if (ligne is LigneSortieChifaSet l
                && target is SortieInstanceJournalEntity t
                && l.SortieId != t.Id)
                _ = TransfererLigneVersInstanceAsync(l, t);
        }

        private async Task TransfererLigneVersInstanceAsync(LigneSortieChifaSet ligne, SortieInstanceJournalEntity cible)
        {
            // Captured before the move so the source instance can still be found once the line
            // belongs to the target.
            var sourceId = ligne.SortieId;
            try
            {
                await _sortieVenteChifaRepository.TransfererLigneVersInstanceAsync(ligne.Id, cible.Id);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("Échec du transfert : " + ex.Message, "Erreur");
                // On failure neither instance is changed on screen.
                return;
            }

            // Mise à jour visuelle immédiate : retirer la ligne de l'instance source, l'ajouter à la cible.
            var source = ProjectedEntities.OfType<SortieInstanceJournalEntity>().FirstOrDefault(e => e.Id == sourceId);
            // The list is replaced, not edited in place, so that the setter fires and the bound
            // view updates.
            if (source?.LigneSortieSets is not null)
                source.LigneSortieSets = new List<LigneSortieSet>(source.LigneSortieSets.Where(l => l.Id != ligne.Id));
            // The line is only added to a target that is already expanded; a collapsed target
            // loads it from the database when it is expanded.
            if (cible.LigneSortieSets is not null && cible.LigneSortieSets.Count > 0)
            {
                ligne.SortieId = cible.Id;
                cible.LigneSortieSets = new List<LigneSortieSet>(cible.LigneSortieSets) { ligne };
            }
            _dialogService.ShowSuccess($"« {ligne.Produit} » transféré vers l'instance de {cible.Client}.", "Succès");
        }

        public InstancesJournalViewModel(
            SortieVenteChifaRepository sortieVenteChifaRepository,
            Repository<LigneSortieChifaSet> ligneSortieRepository,
            LigneSortieChifaInstanceViewModel ligneSortieViewModel,
            Repository<ProduitsManquantsSet> produitsManquantsRepository,
            ProduitsManquants.ProduitsManquantsViewModel produitsManquantsViewModel,
            VoiceNoteRepository voiceNoteRepository,
            VoiceNotePlaybackController playback,
            ICriticalActionGate gate,
            IDialogService dialogService,
            TicketCaisseService ticketCaisseService)
            : base(sortieVenteChifaRepository, e => e.Id, null)
        {
            _ligneSortieRepository = ligneSortieRepository;
            _produitsManquantsRepository = produitsManquantsRepository;
            _ligneSortieViewModel = ligneSortieViewModel;
            _produitsManquantsViewModel = produitsManquantsViewModel;
            _dialogService = dialogService;
            _sortieVenteChifaRepository = sortieVenteChifaRepository;
            _voiceNoteRepository = voiceNoteRepository;
            _playback = playback;
            _gate = gate;

            // Recherche facettes requêtée en base (sur tous les appariés) ; journal fonctionnel => CanDeleteDependents=false de l'abstraite.
            EnFacette = true;
            // Anomalies are worked out on each matched instance before the list is shown; the list
            // itself is returned unchanged.
            ApresAppariement = l => { foreach (var e in l.OfType<SortieVenteChifaSet>()) e.AppliquerAnomalies(); return l; };
            // Instance partielle verrouillée : on grise la ligne, sauf la case « Solder » encore modifiable.
            // Une instance solde partielle est, par construction, non intégrale, même durable/programmé — on n'exige donc PAS le drapeau.
            ClassePredicate = e => SortieVenteChifaRepository.LignesVerrouillees(e.IsInstanceReglee, e.IsPartial, false, e.DatePrevueSignature)
                ? nameof(EntreeVerrouillee) : null;

            // Vrai lazy-load : idem transits — déplie une instance, charge ses lignes.
            LoadLigneListItems();
            GetLigneSortiesCommand = new DelegateCommand<SortieInstanceJournalEntity>(async s => await GetLigneSortiesBySortieActionAsync(s));

            // Même commande de déblocage que les entrées d'achat et les transits : déverrouille l'instance
            // verrouillée et ouvre la ligne en édition (LoadDetailsSelectedItemCommand = OpenEditCommand, sur DoubleClick/Enter).
            AppCommands.Add(new AppCommand(UpdateEntreeCommand, "Modifier", "pack://application:,,,/Ressources/Icons/Update.png") { CommandParameter = Commands.UpdateParameter.Unlock });
            // « Solder l'instance » : choix des lignes à servir, reliquat porté sur une nouvelle instance (SolderPartiellementAsync).
            SolderInstanceCommand = new DelegateCommand<SortieInstanceJournalEntity>(async e => await SolderInstanceActionAsync(e));
            // The parameter is the selection at the moment of construction.
            AppCommands.Add(new AppCommand(SolderInstanceCommand, "Solder l'instance", "pack://application:,,,/Ressources/Icons/Sold.png") { CommandParameter = SelectedEntity });
            // « Thermique » : ouvre l'écran Thermique (module Produits — liste frigidaire) sur l'instance, pour y décider frigidaire du panier.
            AppCommands.Add(new AppCommand(
                new DelegateCommand<object>(_ => _ = NavigateToInstanceThermique((SortieInstanceJournalEntity?)SelectedItem)),
                "Thermique", "pack://application:,,,/Ressources/Icons/Frigidaire.png") { CommandParameter = SelectedEntity });
            // « Importer un PDF / importer des données » — ajout de dossiers à l'instance sélectionnée.
            AppCommands.Add(new AppCommand(
                new DelegateCommand<object>(_ => _ = App.ImporterPdfInstanceAsync((SortieInstanceJournalEntity?)SelectedItem)),
                "PDF", App.IconeUri("FlyerChifa.png")) { CommandParameter = SelectedEntity });
            AppCommands.Add(new AppCommand(
                new DelegateCommand<object>(_ => _ = App.ImporterDonneesInstanceAsync((SortieInstanceJournalEntity?)SelectedItem)),
                "Données", App.IconeUri("Produit.png")) { CommandParameter = SelectedEntity });
            // PDF / Mailler le dossier / Ticket : relayés vers la vue de création
            // (InstancesViewModel expose les mêmes commandes).
            AppCommands.Add(new AppCommand(
                new DelegateCommand<object>(_ => _ = App.ImprimerDossierCourantAsync()),
                "PDF", "pack://application:,,,/Ressources/Icons/Imprimer.png"));
            AppCommands.Add(new AppCommand(
                new DelegateCommand<object>(_ => _ = App.MaillerDossierCourantAsync()),
                "Mailler", "pack://application:,,,/Ressources/Icons/Valider.png"));
            AppCommands.Add(new AppCommand(
                new DelegateCommand<IPKable>(async e =>
                {
                    if (e is not null)
                        await ticketCaisseService.ImprimerInstanceAsync(e.Id);
                }),
                "Ticket", "pack://application:,,,/Ressources/Icons/Print16.png"));

            // A new selection starts a background sync of its references, which can then trigger a
            // refresh of its own.
            R.S(o => SelectedItem, o =>
            {
                if (SelectedItem is SortieVenteChifaSet s)
                {
                    var refresh = RefreshCommand.Execute;
                    _ = Task.Run(() => SyncReferences(s, () => Task.Run(refresh)));
                }
            }).SubscribeAction(n =>
            {
                // Tab state is saved only when items are added or removed, not on other collection
                // changes.
                if (n == NotifyCollectionChangedAction.Add || n == NotifyCollectionChangedAction.Remove)
                    PersistTabState();
            });

            PersistTabState(); PersistTabState(); // second pass : couche « Afficher les » hydratée par EntityJournal.OnNavigatedTo (peut s'achever après l'état sauvegardé)
            PlayVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(n => { if (n is not null) _playback.PlayOrPause(n); });
            StopVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(n => _playback.Stop());
            VitesseVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(n => _playback.CyclerVitesse(n));

            // Vue source disponible aux deux chemins : grille dédiée (SetGrid) ET grille partagée « Modules » de l'entête (HMode).
            InstancesParClientViewSource = new CollectionViewSource();
            InstancesParClientViewSource.Source = ProjectedEntities;
            // Synthèses recalculées à chaque changement de la liste projetée.
            ProjectedEntities.CollectionChanged += (_, _) =>
            {
                RaisePropertyChanged(nameof(Synthese));
                RaisePropertyChanged(nameof(SyntheseMontant));
            };
            // Groupings and sorting inherited from the base are cleared first, so only the
            // journal's own group levels apply, in this order: client, periodic or daily, company,
            // status, sign tag.
            GroupDescriptions.Clear();
            SortDescriptions.Clear();
            GroupDescriptions.Add(new PropertyGroupDescription(nameof(SortieInstanceJournalEntity.Client)));
            // The value is turned into a label, so the group header reads PÉRIODIQUE or JOURNEE
            // rather than a raw boolean.
            GroupDescriptions.Add(new PropertyGroupDescription(nameof(SortieInstanceJournalEntity.IsInstanceJournee),
                new ActionPropertyConverter<object, bool, string>((value, _) => InstancesViewModel.IsInstancePeriodic(value) ? "PÉRIODIQUE" : "JOURNEE")));
            GroupDescriptions.Add(new PropertyGroupDescription(nameof(SortieInstanceJournalEntity.EntiteSociete)));
            GroupDescriptions.Add(new PropertyGroupDescription(nameof(SortieInstanceJournalEntity.Status)));
            GroupDescriptions.Add(new PropertyGroupDescription(nameof(SortieInstanceJournalEntity.SignTag)));
            // Même narration du statut instance qu'à la saisie (info.SignTag).
            InstancesViewModel.BrancherNarrationStatutInstance(this);
            InstancesViewModel.AppliquerTri(SortDescriptions);
        }
    }
}
