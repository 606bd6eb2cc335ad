/*
 * Runs one insured-card sale at the counter: it reacts to card reads and invoice events from
 * static sources subscribed in the constructor, fills the card banners (beneficiaries, blacklist,
 * watch list, invoice history, rejects, consumption), and recomputes lot suggestions and
 * majoration-loss predictions in the background after each totals update. Lots can be copied from
 * the client's open instances into the grid; they are kept aside in _prelevements and moved in the
 * database only after the sale is validated. Signing checks the invoice, attaches the beneficiary,
 * validates, awaits that move, then computes the card balance. The payment commands then raise
 * OnVenteChifaClotruee, whose handler starts a fresh sale. State shared across these paths
 * includes _chifaContext, _prelevements, InstanceEnCours and IsFactureSignee.
 */
using GarreDex.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Services.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Licensing;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.CHIFA.Majoration;
using DalvoNo.Modules.CHIFA.Historique;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.Instances;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using System.Windows.Input;
using DalvoNo.Setup;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.Security.Models;
using DalvoNo.Modules.Clients.Credit;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.CHIFA.SuggestionDetails;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Sorties.Rejets;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Surveillance;
using DalvoNo.Modules.Support;

namespace DalvoNo.Modules.CHIFA
{
    /// <summary>
    /// Two collections are in play: the inherited ProjectedEntities holds the current client's open
    /// instances (filtered by RafraichirInstancesDuClient), while
    /// LigneSortieViewModel.ProjectedEntities holds the grid lines of the sale being built.
    /// ILigneTransferTarget is met by CanAccept and Accept, which move a saved line from one
    /// instance to another.
    /// </summary>
    public class ChifaIntegreViewModel : SortieEntityViewModel<SortieVenteChifaSet, LigneSortieChifaSet>, ILigneTransferTarget
    {
        /// <summary>
        /// Sends every CHIFA line of the current grid to the line view model, which does the actual
        /// sending.
        /// </summary>
        public AppCommand EnvoyerVersChifaCommand { get; set; }
        /// <summary>
        /// Signing runs inside SansFermerLApplicationAsync, so an exception is reported and shown
        /// as a toast instead of escaping the command.
        /// </summary>
        public AppCommand SignerFactureChifaCommand { get; set; }
        /// <summary>
        /// This and the three payment commands below all pass through SansDoubleEncaissementAsync,
        /// so a second click while one payment is running is ignored.
        /// </summary>
        public AppCommand SolderCarteCommand { get; set; }
        public AppCommand VerserClientCommand { get; set; }
        public AppCommand VerserClientTpeCommand { get; set; }
        public AppCommand CreditTotalCommand { get; set; }
        /// <summary>
        /// Loads an existing open instance into the sale, replacing whatever the sale held; see
        /// PrepareInstanceAction.
        /// </summary>
        public AppCommand<SortieVenteChifaSet> PrepareInstanceCommand { get; set; }
        /// <summary>
        /// Get-only; assigned once in the constructor, like NewInstanceCommand below.
        /// </summary>
        public AppCommand SaveInstanceCommand { get; }
        public AppCommand NewInstanceCommand { get; }
        public AppCommand AnnulerInstanceCommand { get; set; }
        public AppCommand EnregistrerInstanceCommand { get; set; }

        /// <summary>
        /// The beneficiary record attached to the current invoice. It is set when a new invoice is
        /// opened or during signing, and cleared by AfterNouveauHandler. Several NSS lookups try it
        /// before falling back to _chifaContext.
        /// </summary>
        private ClientSet? currentChifaClient;

        /// <summary>
        /// Kept from the constructor; payments go through OperationsCaisseViewModel instead.
        /// </summary>
        private readonly Repository<OperationCaisseSet> _operationCaisseRepository;
        private readonly ClientsRepository _clientsRepository;
        private readonly SortieVenteChifaRepository _sortieVenteChifaRepository;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Remembers which employee a multi-user PIN prompt attributed to each invoice number, and
        /// stamps it on the sale at signing or instance creation.
        /// </summary>
        private readonly VendeurFactureChifa _vendeursFactures;
        /// <summary>
        /// Obtained from GetChifaContext on the first sale-opened or new-invoice event and kept
        /// afterwards. Until then most readers use ?. and fall back to null.
        /// </summary>
        private ChifaContext? _chifaContext;
        /// <summary>
        /// Key of the invoice whose seller PIN was last requested successfully. A repeated
        /// new-invoice event for the same key refreshes the open prompt instead of reopening it.
        /// </summary>
        private string? _numeroFacturePinDemande;

        public ClientSet? CurrentChifaClient
        {
            get => currentChifaClient;
            set => SetProperty(ref currentChifaClient, value);
        }

        /// <summary>
        /// Bénéficiaires rattachés à la carte lue. Un foyer en partage plusieurs : ils
        /// sont tenus séparément, sans jamais être additionnés.
        /// </summary>
        public ObservableCollection<CarteBeneficiaireEligibilite> CarteBeneficiaires { get; } = new();

        /// <summary>
        /// Computed in MettreAJourVisibiliteCarte, except at sale closure, where it is forced to
        /// false.
        /// </summary>
        private bool isCarteInfoVisible;
        public bool IsCarteInfoVisible
        {
            get => isCarteInfoVisible;
            set => SetProperty(ref isCarteInfoVisible, value);
        }

        /// <summary>
        /// Computed in MettreAJourVisibiliteFacturesChifa, which also refreshes the panel when it
        /// becomes visible.
        /// </summary>
        private bool isFacturesChifaVisible;

        // Bandeau : factures CHIFA récentes
        public FacturesChifaPanelViewModel FacturesChifa { get; }

        // Bandeau : produits les plus consommés par l'assuré ou la carte
        public ChifaHistoriqueConsommationViewModel HistoriqueConsommation { get; }
        public AppCommand OuvrirHistoriqueConsommationCommand { get; }

        public bool IsFacturesChifaVisible
        {
            get => isFacturesChifaVisible;
            set => SetProperty(ref isFacturesChifaVisible, value);
        }

        /// <summary>
        /// Set to true once the first sale-opened event has been handled. Until then, the invoices
        /// panel is not refreshed when it becomes visible.
        /// </summary>
        private bool _venteChifaOuverte;
        /// <summary>
        /// True between a card-read start and either the card result or the 20-second fallback
        /// timer.
        /// </summary>
        private bool isCarteReading;
        public bool IsCarteReading
        {
            get => isCarteReading;
            set => SetProperty(ref isCarteReading, value);
        }

        #region Prélèvement d'instances entières depuis la vente en cours

        /// <summary>
        /// One entry per lot copied from an instance line into the grid. It pairs the displayed
        /// clone with the source line id, the source instance id and the quantity taken. Entries
        /// leave when the clone is removed from the grid, when the sale is reset, or when signing
        /// turns them into database requests.
        /// </summary>
        private readonly List<PrelevementEcran> _prelevements = new();
        /// <summary>
        /// Snapshot built at signing and consumed once by PreleverApresValidationAsync, which nulls
        /// it before using it.
        /// </summary>
        private List<SortieVenteChifaRepository.PrelevementVenteDemande>? _demandesPrelevementEnCours;

        /// <summary>
        /// Les lignes d'instances sur lesquelles le pharmacien a coché des quantités
        /// et qui n'ont pas encore été prélevées.
        /// </summary>
        private IEnumerable<LigneSortieChifaSet> LignesSelectionnees =>
            ProjectedEntities.OfType<SortieVenteChifaSet>()
                .SelectMany(i => i.LigneSortieSets.OfType<LigneSortieChifaSet>())
                .Where(l => l.SelectionVente && !l.EstDejaPreleve && l.QteAffichee > 0m);

        /// <summary>
        /// Re-enumerates the instance lines on every read; the UI is told to re-read through
        /// PublierEtatSelectionInstances.
        /// </summary>
        public bool HasSelectionInstances => LignesSelectionnees.Any();

        /// <summary>
        /// Builds a one-line summary of the ticked lots, or an empty string when nothing is ticked.
        /// </summary>
        public string ResumeSelectionInstances
        {
            get
            {
                var lignesSelectionnees = LignesSelectionnees.ToList();
                if (lignesSelectionnees.Count == 0) return string.Empty;

                // Counts distinct source instances. For example, three ticked lines from instances
                // 12, 12 and 15 give 3 lots and 2 instances. The amount is the sum of each line's
                // MontantSelectionVente, formatted with two decimals.
                int instances = lignesSelectionnees.Select(l => l.SortieId).Distinct().Count();
                decimal montant = lignesSelectionnees.Sum(l => l.MontantSelectionVente);
                return $"{lignesSelectionnees.Count} lot(s) · {instances} instance(s) · {montant:N2} DA";
            }
        }

        /// <summary>Rattache les lignes cochées à la vente en cours (sans rien écrire en base).</summary>
        public AppCommand AjouterSelectionInstancesCommand { get; private set; }
        /// <summary>
        /// Step the quantity to take from an instance line by one unit; null parameters are
        /// ignored.
        /// </summary>
        public AppCommand<LigneSortieChifaSet> IncrementerSelectionCommand { get; private set; }
        public AppCommand<LigneSortieChifaSet> DecrementerSelectionCommand { get; private set; }

        /// <summary>
        /// Raised after any change that can alter the selection: adding it to the sale, clearing
        /// it, or the static SelectionVenteChangee event from a line.
        /// </summary>
        private void PublierEtatSelectionInstances()
        {
            RaisePropertyChanged(nameof(HasSelectionInstances));
            RaisePropertyChanged(nameof(ResumeSelectionInstances));
        }

        /// <summary>
        /// Copies every ticked instance line into the current sale's grid. It only works on screen;
        /// the database move happens after validation during signing.
        /// </summary>
        private void AjouterSelectionInstancesAction()
        {
            // Refused while a whole instance is being settled in this sale, since mixing lots from
            // other instances into it is not allowed.
            if (InstanceEnCours != null)
            {
                _dialogService.ShowMessage("Une instance entière est en cours de règlement. Terminez-la ou annulez-la avant de prélever des lots d'autres instances.");
                return;
            }

            // Once the invoice is signed, the grid is final and nothing more is added.
            if (IsFactureSignee) return;

            // Tous ces lots partent dans la même vente.
            var aPrelever = ProjectedEntities.OfType<SortieVenteChifaSet>()
                .SelectMany(i => i.LigneSortieSets.OfType<LigneSortieChifaSet>()
                    .Where(l => l.SelectionVente && !l.EstDejaPreleve && l.QteAffichee > 0m)
                    .Select(l => (Instance: i, Ligne: l)))
                .ToList();

            // Nothing ticked: no grid change and no notification.
            if (aPrelever.Count == 0) return;

            foreach (var (instance, ligne) in aPrelever)
            {
                // The quantity taken is the pharmacist's selection, which can be less than the
                // line's displayed quantity.
                decimal qte = ligne.QteSelectionVente;
                var affichee = SortieVenteChifaRepository.ClonerLigne(ligne, 0, qte);
                // Takes the name from the line, then from the lot's product, so the clone shows a
                // name even when the instance line lacks one.
                affichee.Produit = ligne.Produit ?? ligne.LigneEntreesSet?.Produit?.NomCommercial;
                // Trace de l'instance d'origine du lot intégré à la vente
                affichee.ProvenanceLigneInstanceId = ligne.Id;
                affichee.ProvenanceInstanceId = instance.Id;

                // Adding the clone to the grid makes it part of the sale's totals like any scanned
                // line.
                LigneSortieViewModel.ProjectedEntities.Add(affichee);
                // The entry keeps a reference to the clone object itself. ReconcilierPrelevements
                // later detects removal by looking for that same object in the grid.
                _prelevements.Add(new PrelevementEcran(affichee, ligne.Id, instance.Id, qte));

                // La ligne d'instance reste affichée (grisée) pour que rien ne disparaisse.
                ligne.EstDejaPreleve = true;
                ligne.SelectionVente = false;
            }

            PublierEtatSelectionInstances();
        }

        /// <summary>
        /// Écarte des prélèvements les lignes retirées de la grille de la vente.
        /// </summary>
        private void ReconcilierPrelevements()
        {
            // Most totals updates happen with no lots taken; this avoids building the set on each
            // one.
            if (_prelevements.Count == 0) return;

            // Snapshot of the grid lines, used as a membership test for each entry's clone.
            var visibles = new HashSet<LigneSortieChifaSet>(
                LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>());

            // Only entries whose clone left the grid are handled. ToList copies them first,
            // because removing from _prelevements while iterating it would throw.
            foreach (var p in _prelevements.Where(x => !visibles.Contains(x.Affiche)).ToList())
            {
                _prelevements.Remove(p);

                // La ligne d'instance source redevient disponible
                var source = ProjectedEntities.OfType<SortieVenteChifaSet>()
                    .SelectMany(i => i.LigneSortieSets.OfType<LigneSortieChifaSet>())
                    .FirstOrDefault(l => l.Id == p.LigneId);
                // The source may no longer be loaded, for example after the instance list was
                // refreshed; then only the entry is dropped.
                if (source != null) source.EstDejaPreleve = false;
            }
        }

        /// <summary>
        /// Called when a new sale starts. Every source line becomes available again, and any
        /// pending database request is forgotten.
        /// </summary>
        private void ViderPrelevements()
        {
            foreach (var p in _prelevements)
            {
                var source = ProjectedEntities.OfType<SortieVenteChifaSet>()
                    .SelectMany(i => i.LigneSortieSets.OfType<LigneSortieChifaSet>())
                    .FirstOrDefault(l => l.Id == p.LigneId);
                if (source != null) source.EstDejaPreleve = false;
            }
            _prelevements.Clear();
            _demandesPrelevementEnCours = null;
            PublierEtatSelectionInstances();
        }

        // The move started by the last validation; the signing awaits it before reading totals and
        // balances.
        private Task? _prelevementApresValidation;

        /// <summary>
        /// Subscribed to the repository's after-validation event. The returned task is stored, not
        /// awaited here, so SignerFactureChifaAction can await it after ValiderIPKableAction.
        /// </summary>
        private void ApresValidationPrelevementsHandler(object? sender, EventArgs e)
            => _prelevementApresValidation = PreleverApresValidationAsync();

        /// <summary>
        /// Moves the quantities recorded at signing from their instances onto the saved sale. On
        /// failure, it warns that the signed invoice holds lots not linked in the database.
        /// </summary>
        private async Task PreleverApresValidationAsync()
        {
            // Read then cleared first, so a later validation event without new requests finds
            // nothing and returns at once.
            var demandes = _demandesPrelevementEnCours;
            _demandesPrelevementEnCours = null;
            if (demandes == null || demandes.Count == 0) return;

            try
            {
                // Les quantités prélevées sont retirées des instances d'origine.
                if (Entity == null || Entity.Id <= 0)
                    throw new InvalidOperationException("la vente n'a pas d'identifiant persisté.");
                // Called with the saved sale's id and the list of requests built at signing.
                await _sortieVenteChifaRepository.PreleverPourVenteAsync(Entity.Id, demandes);
            }
            catch (Exception ex)
            {
                // Shown for any failure, with the exception message and the two ways out offered
                // to the pharmacist.
                _dialogService.ShowError(
                    "Les lots d'instances n'ont PAS pu être rattachés à la vente : " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    "La facture CHIFA signée les contient pourtant. Rattachez-les depuis le journal des instances, ou annulez la facture côté CHIFA.",
                    "Prélèvement d'instances");
            }
            finally
            {
                // Always reloads the instance list afterwards, so the remaining quantities shown
                // on instances match the database whether or not the move succeeded.
                RefreshCommand.Execute();
            }
        }

        #endregion

        /// <summary>
        /// Set to true by the collection handler in the constructor whenever the instance list
        /// holds at least one item.
        /// </summary>
        private bool instancesDeployees;
        public bool InstancesDeployees
        {
            get => instancesDeployees;
            set => SetProperty(ref instancesDeployees, value);
        }

        /// <summary>
        /// Rejets non régularisés du client de la carte lue.
        /// </summary>
        public ObservableCollection<RejetClientApercu> RejetsCarte { get; } = new();

        /// <summary>
        /// The source also serves as an identity marker: a rejects load whose source is no longer
        /// this field drops its result.
        /// </summary>
        private CancellationTokenSource? _rejetsCarteCts;
        /// <summary>
        /// Lets the pharmacist hide the rejects banner for the current card; it is reset when a new
        /// card is read.
        /// </summary>
        private bool rejetsCarteMasques;

        public bool RejetsCarteMasques
        {
            get => rejetsCarteMasques;
            set
            {
                // HasRejetsCarte depends on this flag, so it is re-raised only when the flag
                // actually changed.
                if (SetProperty(ref rejetsCarteMasques, value))
                    RaisePropertyChanged(nameof(HasRejetsCarte));
            }
        }

        public bool HasRejetsCarte => !RejetsCarteMasques && RejetsCarte.Count > 0;

        /// <summary>
        /// Sums MontantRejete over the loaded rejects; it is zero when none are loaded.
        /// </summary>
        public decimal RejetsCarteMontant => RejetsCarte.Sum(r => r.MontantRejete);

        /// <summary>
        /// Uses the singular for exactly one reject and the plural otherwise; the banner is only
        /// shown when at least one reject exists.
        /// </summary>
        public string RejetsCarteResume =>
            RejetsCarte.Count == 1
                ? "1 rejet CNAS non régularisé"
                : $"{RejetsCarte.Count} rejets CNAS non régularisés";

        public AppCommand FermerRejetsCarteCommand { get; }

        #region Historique de la carte (preuve de résidence)

        /// <summary>
        /// Dernières factures CHIFA de la carte lue.
        /// </summary>
        public ObservableCollection<FactureJournalEntry> CarteHistorique { get; } = new();

        /// <summary>
        /// True only while a history query started by ChargerHistoriqueCarteAsync is the current
        /// one.
        /// </summary>
        private bool isCarteHistoriqueLoading;
        public bool IsCarteHistoriqueLoading
        {
            get => isCarteHistoriqueLoading;
            set => SetProperty(ref isCarteHistoriqueLoading, value);
        }

        private string? carteHistoriqueMessage;

        /// <summary>
        /// Explique l'absence d'historique quand il n'y a rien à montrer : une base
        /// injoignable et un assuré sans facture sont deux choses différentes, le
        /// pharmacien ne doit pas les confondre.
        /// </summary>
        public string? CarteHistoriqueMessage
        {
            get => carteHistoriqueMessage;
            set
            {
                // HasCarteHistoriqueMessage is re-raised only when the text actually changed.
                if (SetProperty(ref carteHistoriqueMessage, value))
                    RaisePropertyChanged(nameof(HasCarteHistoriqueMessage));
            }
        }

        public bool HasCarteHistoriqueMessage => !string.IsNullOrEmpty(CarteHistoriqueMessage);

        /// <summary>
        /// Same identity-marker role as _rejetsCarteCts, and it also carries the 15-second timeout
        /// of the history query.
        /// </summary>
        private CancellationTokenSource? _historiqueCarteCts;

        /// <summary>
        /// Resolved from the container in the constructor. It also serves the existence check run
        /// at signing.
        /// </summary>
        private readonly FactureExplorationRepository _factureHistoriqueRepository;

        /// <summary>
        /// Cancels any running history query, and nulls the field so that query discards its
        /// result. Then it empties the list, message and loading flag. Exceptions from Cancel are
        /// swallowed.
        /// </summary>
        private void ReinitialiserHistoriqueCarte()
        {
            try { _historiqueCarteCts?.Cancel(); } catch { }
            _historiqueCarteCts = null;
            CarteHistorique.Clear();
            CarteHistoriqueMessage = null;
            IsCarteHistoriqueLoading = false;
        }

        /// <summary>
        /// Same reset for rejects: cancels and forgets the running load, empties the list, unhides
        /// the banner and publishes the derived properties.
        /// </summary>
        private void ReinitialiserRejetsCarte()
        {
            try { _rejetsCarteCts?.Cancel(); } catch { }
            _rejetsCarteCts = null;
            RejetsCarte.Clear();
            RejetsCarteMasques = false;
            PublierEtatRejets();
        }

        /// <summary>
        /// Raised after the list changes, because the three derived properties are not notified by
        /// the collection itself.
        /// </summary>
        private void PublierEtatRejets()
        {
            RaisePropertyChanged(nameof(HasRejetsCarte));
            RaisePropertyChanged(nameof(RejetsCarteMontant));
            RaisePropertyChanged(nameof(RejetsCarteResume));
        }

        private string? carteRegime;
        private string? carteAssureNom;
        private bool carteEnListeNoire;
        private string? carteListeNoireMotif;
        private bool carteListeNoireClaire;
        private string? carteNss;
        private bool carteSurveillee;
        private string? carteSurveilleeMotif;

        public string? CarteRegime
        {
            get => carteRegime;
            set => SetProperty(ref carteRegime, value);
        }

        /// <summary>
        /// Le titulaire, pour qu'il soit visible sans fouiller les bénéficiaires.
        /// </summary>
        public string? CarteAssureNom
        {
            get => carteAssureNom;
            set => SetProperty(ref carteAssureNom, value);
        }

        public bool CarteEnListeNoire
        {
            get => carteEnListeNoire;
            set => SetProperty(ref carteEnListeNoire, value);
        }

        public string? CarteListeNoireMotif
        {
            get => carteListeNoireMotif;
            set => SetProperty(ref carteListeNoireMotif, value);
        }

        /// <summary>
        /// « Vérifiée — aucune alerte ». Un témoin qui reste éteint
        /// signifie que la vérification n'a pas abouti, pas que la carte est propre.
        /// </summary>
        public bool CarteListeNoireClaire
        {
            get => carteListeNoireClaire;
            set => SetProperty(ref carteListeNoireClaire, value);
        }

        public string? CarteNss
        {
            get => carteNss;
            set => SetProperty(ref carteNss, value);
        }

        public bool CarteSurveillee
        {
            get => carteSurveillee;
            set => SetProperty(ref carteSurveillee, value);
        }

        public string? CarteSurveilleeMotif
        {
            get => carteSurveilleeMotif;
            set => SetProperty(ref carteSurveilleeMotif, value);
        }

        /// <summary>
        /// Looks up CarteNss in the watch list, so CarteNss must be set before this is called. With
        /// no NSS or no match, the flag is false and the reason is null.
        /// </summary>
        private void MettreAJourSurveillanceCarte()
        {
            var carte = CartesSurveilleesService.Trouver(CarteNss);
            CarteSurveillee = carte != null;
            // The reason is "Motif non précisé." when none is stored. If an added-on date exists,
            // it is followed by " — surveillée depuis le" and that date as dd/MM/yyyy.
            CarteSurveilleeMotif = carte == null
                ? null
                : (string.IsNullOrWhiteSpace(carte.Motif) ? "Motif non précisé." : $"Motif : {carte.Motif}")
                  + (carte.AjouteLe is { } depuis ? $" — surveillée depuis le {depuis:dd/MM/yyyy}" : "");
        }

        /// <summary>
        /// Handles a card result (null when the card is removed). All card-derived state is reset
        /// first, so a new card never shows any part of the previous one. Then, for a real card, it
        /// fills the beneficiaries and starts the background checks.
        /// </summary>
        private void OnCarteChifaChanged(ClientFromChifa? carte)
        {
            // No application (for example, during shutdown) means no UI to update.
            var app = Application.Current;
            if (app == null) return;

            // Ce handler peut arriver hors du thread de l'UI : les collections
            // liées aux contrôles ne doivent être modifiées que sur celui-ci.
            if (!app.Dispatcher.CheckAccess())
            {
                // Re-enters itself on the UI thread. BeginInvoke does not block the event source,
                // and the card captured in the closure is the one delivered.
                app.Dispatcher.BeginInvoke(new Action(() => OnCarteChifaChanged(carte)));
                return;
            }

            try
            {
                // The read has finished whatever its result, so the reading flag drops here before
                // anything else.
                IsCarteReading = false;
                CarteBeneficiaires.Clear();
                CarteRegime = null;
                CarteAssureNom = null;
                CarteEnListeNoire = false;
                CarteListeNoireMotif = null;
                CarteListeNoireClaire = false;
                // CarteNss is trimmed and set before MettreAJourSurveillanceCarte, which reads it.
                CarteNss = carte?.NSS?.Trim();
                MettreAJourSurveillanceCarte();
                ReinitialiserHistoriqueCarte();
                ReinitialiserRejetsCarte();

                if (carte != null)
                {
                    // La carte peut porter plusieurs bénéficiaires : chacun a son droit,
                    // on les présente séparément sans les additionner.
                    foreach (var beneficiaire in CarteChifaEligibilityService.Analyser(carte, DateTime.Now))
                        CarteBeneficiaires.Add(beneficiaire);

                    // The regime shown is the first beneficiary's. The name shown prefers the one
                    // flagged as insured, then falls back to the first beneficiary.
                    CarteRegime = CarteBeneficiaires.Count > 0 ? CarteBeneficiaires[0].Regime : null;
                    CarteAssureNom = CarteBeneficiaires.FirstOrDefault(x => x.IsAssure)?.NomComplet
                                     ?? (CarteBeneficiaires.Count > 0 ? CarteBeneficiaires[0].NomComplet : null);

                    // Consultation de la liste noire
                    if (IsChifaDbConnected && !string.IsNullOrWhiteSpace(carte.NumSerie))
                        _ = VerifierListeNoireAsync(carte.NumSerie);

                    // Started for every real card whatever the database state; it returns early
                    // when the card has no NSS.
                    _ = NotifierCarteSurveilleeAsync(carte);

                    if (!string.IsNullOrWhiteSpace(carte.NSS))
                    {
                        // History and rejects both need the NSS. Without one, the history area
                        // keeps no message and no rejects are shown.
                        _ = ChargerHistoriqueCarteAsync(carte.NSS.Trim());
                        // Rejets non régularisés : chargés au NSS quand la carte arrive.
                        _ = ChargerRejetsCarteAsync(carte.NSS.Trim());
                    }
                }

                // Visibility is computed last, because it depends on CarteBeneficiaires.Count and
                // IsCarteReading set above.
                MettreAJourVisibiliteCarte();
                // Rebuilds the consumption banner and, through it, the prediction of
                // majoration-loss products for the new card.
                RafraichirHistoriqueConsommation();
            }
            catch { }
        }

        /// <summary>
        /// Raises a notification for every read card with an NSS. The message is built by
        /// CartesSurveillees from the watch-list entry, or from null when the card is not watched.
        /// </summary>
        private async Task NotifierCarteSurveilleeAsync(ClientFromChifa carte)
        {
            var nss = carte?.NSS?.Trim();
            if (string.IsNullOrWhiteSpace(nss)) return;

            // Resolved on each call; a missing service skips the notification.
            var notifications = ContainerLocator.Container.Resolve<NotificationsOfficineService>();
            if (notifications == null) return;

            var nom = (carte!.Nom + " " + carte.Prenom).Trim();
            var message = CartesSurveillees.MessageCarteLue(
                nss, nom, CartesSurveilleesService.Trouver(nss), DateTime.Now);

            // The key combines the NSS with the current minute, so two reads of the same card
            // within one minute produce the same key.
            await notifications.DeclencherAsync(
                TypeRegleNotification.CarteChifaAssure,
                message,
                $"carte-chifa-{nss}-{DateTime.Now:yyyyMMddHHmm}",
                new { NSS = nss, Beneficiaire = nom, Lecture = DateTime.Now },
                nss);
        }

        /// <summary>
        /// Runs the blacklist check off the UI thread, then applies the result on it. If the check
        /// throws, the flags keep the reset values set when the card arrived.
        /// </summary>
        private async Task VerifierListeNoireAsync(string numSerie)
        {
            ChifaListeNoireResult res;
            try { res = await Task.Run(() => ChifaListeNoireService.VerifierAsync(numSerie)); }
            catch { return; }

            var app = Application.Current;
            if (app == null) return;

            if (app.Dispatcher.CheckAccess())
            {
                AppliquerListeNoire();
            }
            else
            {
                app.Dispatcher.BeginInvoke(new Action(AppliquerListeNoire));
            }

            void AppliquerListeNoire()
            {
                // La carte a été retirée entre-temps : ne pas accuser la suivante.
                if (CarteChifaState.Carte?.NumSerie != numSerie) return;
                CarteEnListeNoire = res.EnListeNoire;
                CarteListeNoireMotif = res.Motif;
                // The clear indicator requires both a completed verification and a negative
                // answer. A failed verification leaves it off without raising the blacklist flag.
                CarteListeNoireClaire = res.Verifie && !res.EnListeNoire;
            }
        }

        /// <summary>
        /// Loads up to ten recent invoices for the NSS with a 15-second limit. It reports three
        /// outcomes apart: database down, no answer or error, and no invoices.
        /// </summary>
        private async Task ChargerHistoriqueCarteAsync(string nss)
        {
            if (!IsChifaDbConnected)
            {
                CarteHistoriqueMessage = "Base CHIFA injoignable — historique indisponible.";
                return;
            }

            // The timeout source is also stored as the marker of the current query; a later reset
            // or load replaces it.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            _historiqueCarteCts = cts;
            IsCarteHistoriqueLoading = true;

            List<FactureJournalEntry>? resultats = null;
            string? erreur = null;
            try
            {
                // The token goes both to Task.Run and to the repository, so a timeout or reset can
                // cancel either the scheduling or the query.
                resultats = await Task.Run(() =>
                    _factureHistoriqueRepository.GetHistoriqueParNssAsync(nss, 10, cts.Token),
                    cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation here means the 15-second limit or a reset, and is reported as the
                // database not answering.
                erreur = "La base CHIFA ne répond pas — historique indisponible.";
            }
            catch
            {
                erreur = "Base CHIFA injoignable — historique indisponible.";
            }

            // Carte retirée ou remplacée entre-temps : on ne montre plus
            // l'historique d'un assuré qui n'est plus au comptoir.
            if (_historiqueCarteCts != cts) return;

            IsCarteHistoriqueLoading = false;
            // Checks the card itself as well: a different NSS at the counter means this result is
            // for someone else.
            if (CarteChifaState.Carte?.NSS?.Trim() != nss) return;

            if (erreur != null)
            {
                CarteHistoriqueMessage = erreur;
                return;
            }

            CarteHistorique.Clear();
            // Not null here: erreur stays null only when the awaited call returned.
            foreach (var facture in resultats!)
                CarteHistorique.Add(facture);

            // An empty result gets its own message, so "no invoices" is not mistaken for an
            // unreachable database.
            CarteHistoriqueMessage = CarteHistorique.Count == 0
                ? "Aucune facture CHIFA pour ce NSS."
                : null;
        }

        /// <summary>
        /// Loads the card's unsettled rejects with no timeout. Any failure returns silently and
        /// leaves the banner empty.
        /// </summary>
        private async Task ChargerRejetsCarteAsync(string nss)
        {
            var cts = new CancellationTokenSource();
            _rejetsCarteCts = cts;

            List<RejetClientApercu> res;
            try
            {
                res = await _sortieVenteChifaRepository.GetRejetsNonRegularisesParNssAsync(nss, 20, cts.Token);
            }
            catch { return; }

            // The same two staleness checks as the history load: the marker must still be current,
            // and the card at the counter must still carry this NSS.
            if (_rejetsCarteCts != cts) return;
            if (CarteChifaState.Carte?.NSS?.Trim() != nss) return;

            RejetsCarte.Clear();
            foreach (var r in res) RejetsCarte.Add(r);

            // The derived properties are published once, after the whole list is in place.
            PublierEtatRejets();
        }

        /// <summary>
        /// Marks the start of a card read and clears everything shown for the previous card, so
        /// stale data never stays visible during the read.
        /// </summary>
        private void OnLectureCarteCommencee()
        {
            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(OnLectureCarteCommencee));
                return;
            }
            try
            {
                CarteBeneficiaires.Clear();
                CarteRegime = null;
                CarteAssureNom = null;
                CarteEnListeNoire = false;
                CarteListeNoireMotif = null;
                CarteListeNoireClaire = false;
                // NSS set to null makes MettreAJourSurveillanceCarte clear the watch-list flag and
                // reason.
                CarteNss = null;
                MettreAJourSurveillanceCarte();
                ReinitialiserHistoriqueCarte();
                ReinitialiserRejetsCarte();
                IsCarteReading = true;
                MettreAJourVisibiliteCarte();

                // Fallback if no card result ever arrives: after 20 seconds the reading flag is
                // dropped. Each read start creates its own timer; an older timer acts only if a
                // read is still flagged at its tick.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                timer.Tick += (_, _) =>
                {
                    // Stopped at its first tick, so each timer fires once.
                    timer.Stop();
                    if (IsCarteReading)
                    {
                        IsCarteReading = false;
                        MettreAJourVisibiliteCarte();
                    }
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// The card banner is shown when the invoice is not signed, and either a read is in
        /// progress or beneficiaries are loaded while DétailsFacture is off. A failure reading the
        /// DétailsFacture flag counts as off.
        /// </summary>
        private void MettreAJourVisibiliteCarte()
        {
            bool detailsActifs = false;
            try { detailsActifs = ChifaContext.IsDetailsFactureEnabled; } catch { }

            // Pas de bandeau carte quand DétailsFacture est actif dans SelvaZo Officine :
            // il affiche alors la carte lui-même.
            IsCarteInfoVisible = !IsFactureSignee && (IsCarteReading || (CarteBeneficiaires.Count > 0 && !detailsActifs));
            // The invoices panel is the counterpart of the card banner, so it is recomputed every
            // time.
            MettreAJourVisibiliteFacturesChifa();
        }

        /// <summary>
        /// The recent-invoices panel shows only when no card is being read or displayed, the
        /// invoice is unsigned and DétailsFacture is off.
        /// </summary>
        private void MettreAJourVisibiliteFacturesChifa()
        {
            bool detailsActifs = false;
            try { detailsActifs = ChifaContext.IsDetailsFactureEnabled; } catch { }

            // Le bandeau « Factures CHIFA » ne s'affiche que tant qu'aucune carte
            // n'est lue et que DétailsFacture est éteint.
            bool visible = !IsFactureSignee && !IsCarteReading && CarteBeneficiaires.Count == 0 && !detailsActifs;
            // No change means no refresh. Without this check, every card update would reload the
            // panel.
            if (visible == IsFacturesChifaVisible) return;

            IsFacturesChifaVisible = visible;
            // The refresh runs without being awaited, and only once a sale has been opened.
            if (visible && _venteChifaOuverte)
                FacturesChifa.RafraichirAsync(true);
        }
        #endregion
        /// <summary>
        /// Last DétailsFacture state handled; null means none yet. Closing a sale resets it so the
        /// next toggle is applied even if equal to the last one.
        /// </summary>
        private bool? _dernierEtatDetailsFacture;

        /// <summary>
        /// DétailsFacture peut s'allumer et s'éteindre pendant la vente : on met alors
        /// à jour les bandeaux et l'alerte de date de soins sur place.
        /// </summary>
        private void OnDetailsFactureEnabledChangedHandler(bool enabled)
        {
            // Always queued on the UI thread; exceptions inside are swallowed so a toggle never
            // disturbs the sale.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Repeated notifications of the same state are ignored.
                    if (_dernierEtatDetailsFacture == enabled) return;
                    _dernierEtatDetailsFacture = enabled;

                    MettreAJourVisibiliteCarte();

                    if (!enabled)
                    {
                        DateSoinAlerteOverlay.Masquer();
                        return;
                    }

                    // A missing parameter or a limit of zero disables the care-date alert.
                    var limiteSoins = DalvoNo.Modules.Configurations.Parametres.Services.ParametresCache.Current
                                          ?.DelaiMaxDateSoinsJours ?? 0;
                    var dateSoin = DateSoinAlerteOverlay.LireDateSoin();
                    // Alerts only when strictly over the limit. With a 30-day limit, a care date
                    // 35 days old gives 35 > 30 and an alert; exactly 30 days does not.
                    bool depasseDelai = limiteSoins > 0 && dateSoin.HasValue
                        && (DateTime.Now.Date - dateSoin.Value.Date).Days > limiteSoins;

                    if (!depasseDelai)
                    {
                        DateSoinAlerteOverlay.Masquer();
                        return;
                    }

                    // dateSoin has a value here, since depasseDelai required it.
                    var jours = (DateTime.Now.Date - dateSoin!.Value.Date).Days;
                    LigneSortieViewModel.MultiLevelSearchViewModel?.ShowToast(
                        $"Date de soins trop ancienne : {dateSoin.Value:dd/MM/yyyy} ({jours} j, délai max {limiteSoins} j).", 8);
                    // The toast and the overlay are both shown: the toast for the numbers, the
                    // overlay as a persistent marker.
                    DateSoinAlerteOverlay.Afficher();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Saves the instance in progress: an instance with a database id is updated, one without
        /// is created. With no instance in progress, it does nothing.
        /// </summary>
        private async Task SaveInstanceActionAsync()
        {
            // Instance déjà persistée : mise à jour ; sinon création.
            if (InstanceEnCours != null && InstanceEnCours.Id > 0)
            {
                await SaveExistingInstanceActionAsync();
            }
            else if (InstanceEnCours != null && InstanceEnCours.Id <= 0)
            {
                await SaveNewInstanceAction();
            }
        }

        /// <summary>
        /// Turns the current sale into an instance in progress. It does not save;
        /// SaveInstanceActionAsync does.
        /// </summary>
        private void NewInstanceAction()
        {
            // Une vente qui contient des lots prélevés d'instances ne peut pas être mise
            // en instance : elle retire la quantité prélevée des instances d'origine.
            if (_prelevements.Count > 0)
            {
                _dialogService.ShowMessage("Cette vente contient des lots prélevés d'instances : elle ne peut pas être mise en instance. Retirez d'abord ces lots de la grille.");
                return;
            }

            // The instance in progress is the sale object itself, so later changes to either are
            // the same change.
            InstanceEnCours = Entity;
            Entity.IsInstance = true;
            Entity.IsInstanceReglee = false;
        }

        /// <summary>
        /// Defaults to showing the payment-terminal button when parameters are not loaded.
        /// </summary>
        public bool AfficherBoutonTpe =>
            DalvoNo.Modules.Configurations.Parametres.Services.ParametresCache.Current?.AfficherBoutonTpe ?? true;

        /// <summary>
        /// Updates a saved instance: the till session is stamped, the grid lines are saved through
        /// the line view model, then the sale is validated.
        /// </summary>
        private async Task SaveExistingInstanceActionAsync()
        {
            // Zero when no till session is open.
            InstanceEnCours.SessionSetId = PrincipalViewModel.SessionCaisse?.Id ?? 0;

            try
            {
                await ((LigneSortieChifaViewModel)LigneSortieViewModel).SaveProjectedEntitesAsync();
            }
            catch (Exception ex)
            {
                // Un échec ne doit pas rester silencieux : le vendeur croirait l'instance enregistrée.
                _dialogService.ShowError(ex.Message, "Enregistrement de l'instance");
                return;
            }

            // Reached only after the lines were saved without error.
            ValiderCommand.Execute();
        }

        /// <summary>
        /// Creates a new instance from the current sale, validates it, then notifies the owner
        /// without waiting.
        /// </summary>
        private async Task SaveNewInstanceAction()
        {
            // Seller attribution uses the CHIFA invoice number before the number is blanked below;
            // the instance itself is saved without one.
            _vendeursFactures.Appliquer(Entity, _chifaContext?.NumeroFacture);

            // The instance is saved with an empty invoice number. Loading it later with
            // PrepareInstanceAction gives it the current invoice's number.
            Entity.NumeroFacture = "";
            Entity.SessionSetId = PrincipalViewModel.SessionCaisse?.Id ?? 0;

            // Les lignes de la grille sont versées dans l'instance avant la sauvegarde.
            SortieVenteChifaSet snapshot = Entity;
            // The grid lines are put into the entity's own collection, so validation saves them
            // together with the instance.
            var lignes = new List<LigneSortieSet>();
            lignes.AddRange(LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>());
            snapshot.LigneSortieSets = lignes;

            // Reference taken before validation, so the notification reads this object whatever
            // Entity points to afterwards.
            var instanceCreee = Entity;

            ValiderCommand.Execute();

            _ = NotifierNouvelleInstanceAsync(instanceCreee);
        }

        /// <summary>
        /// Prévient le propriétaire d'une nouvelle instance et de son montant.
        /// </summary>
        private static async Task NotifierNouvelleInstanceAsync(SortieVenteChifaSet instance)
        {
            if (instance == null) return;

            // Resolved on each call; without the service nothing is sent.
            var notifications = ContainerLocator.Container.Resolve<NotificationsOfficineService>();
            if (notifications == null) return;

            var message =
                $"📌 Nouvelle instance CHIFA n° {instance.Id}\n" +
                $"Montant engagé : {instance.TotalNet:N2}\n" +
                $"Motif : {(string.IsNullOrWhiteSpace(instance.MotifsInstance) ? "—" : instance.MotifsInstance)}\n" +
                $"Échéance : {(instance.DateEcheance.HasValue ? instance.DateEcheance.Value.ToString("dd/MM/yyyy") : "—")}\n" +
                $"Le : {DateTime.Now:dd/MM/yyyy HH:mm}";

            await notifications.DeclencherAsync(
                TypeRegleNotification.InstanceCreee,
                message,
                $"instance-creee-{instance.Id}",
                new
                {
                    Beneficiaire = instance.ClientSet != null ? (instance.ClientSet.Nom + " " + instance.ClientSet.Prenom).Trim() : null,
                    instance.TotalNet,
                    instance.MotifsInstance,
                    Note = (string?)null
                },
                null);
        }

        /// <summary>
        /// Runs after the base class creates a new sale, and clears everything tied to the previous
        /// one: card balance, taken lots, instance in progress, signed flag, attached client and
        /// suggestion.
        /// </summary>
        private void AfterNouveauHandler(object? sender, EventArgs e)
        {
            SoldeCarte = 0m;
            ViderPrelevements();
            InstanceEnCours = null;
            IsFactureSignee = false;
            CurrentChifaClient = null;
            ReinitialiserSuggestion();
            RafraichirHistoriqueConsommation();
        }

        #region Suggestion de meilleurs lots CHIFA

        /// <summary>
        /// Resolved from the container in the constructor; computes lot suggestions and annotates
        /// search candidates.
        /// </summary>
        private readonly ChifaSuggestionService _suggestionService;
        /// <summary>
        /// Used to reload a suggested lot by barcode before replacing a grid line with it.
        /// </summary>
        private readonly DalvoNo.Modules.Produits.Lots.StockRepository _stockRepository;

        /// <summary>
        /// Cancelled at each new calculation, so only the latest one can publish.
        /// </summary>
        private CancellationTokenSource? _suggestionCts;
        /// <summary>
        /// Setting it through the property also annotates the grid lines; see its setter.
        /// </summary>
        private SuggestionChifa? _suggestionCourante;
        /// <summary>
        /// Set when the pharmacist dismisses the suggestion. It stops recalculation until the next
        /// new sale.
        /// </summary>
        private bool _suggestionIgnoree;

        // Prédiction des produits probables faisant perdre la majoration.
        private PredictionTueursService? _predictionTueurs;
        private CancellationTokenSource? _predictionTueursCts;
        /// <summary>
        /// Never null: the setter turns null into an empty array.
        /// </summary>
        private IReadOnlyList<TueurProbable> _tueursProbables = Array.Empty<TueurProbable>();
        /// <summary>
        /// Set to the number of reimbursed, non-InfTR grid lines at each prediction run.
        /// </summary>
        private int _nbLignesTueuses;
        /// <summary>
        /// Every change, including a change to null, re-raises the dependent labels and
        /// re-annotates the grid lines. A null suggestion therefore clears all line annotations.
        /// </summary>
        public SuggestionChifa? SuggestionCourante
        {
            get => _suggestionCourante;
            set
            {
                if (SetProperty(ref _suggestionCourante, value))
                {
                    RaisePropertyChanged(nameof(IsSuggestionVisible));
                    RaisePropertyChanged(nameof(AlerteType2Cassee));
                    RaisePropertyChanged(nameof(SuggestionResumeLibelle));
                    RaisePropertyChanged(nameof(SuggestionSecondObjectifLibelle));
                    RaisePropertyChanged(nameof(SuggestionOffreDeuxObjectifs));
                    AnnoterSuggestionsSurLignes(value);
                }
            }
        }

        public bool SuggestionIgnoree
        {
            get => _suggestionIgnoree;
            set
            {
                if (SetProperty(ref _suggestionIgnoree, value))
                {
                    RaisePropertyChanged(nameof(IsSuggestionVisible));
                }
            }
        }

        /// <summary>
        /// Shown only while a suggestion exists and has not been dismissed.
        /// </summary>
        public bool IsSuggestionVisible => SuggestionCourante != null && !SuggestionIgnoree;

        /// <summary>
        /// False when there is no suggestion.
        /// </summary>
        public bool AlerteType2Cassee => SuggestionCourante?.LigneCasseType2AvecAlternative ?? false;

        /// <summary>
        /// Shows the recoverable majoration when the suggestion carries only that objective,
        /// otherwise the combination's potential gain, each with two decimals.
        /// </summary>
        public string SuggestionResumeLibelle
        {
            get
            {
                var s = SuggestionCourante;
                if (s == null) return string.Empty;
                return s.SeulementMajorationMax
                    ? $"Majoration récupérable : +{s.MajorationMax!.GainMajoration:N2} DA"
                    : $"Combinaison suggérée : +{s.GainPotentiel:N2} DA";
            }
        }

        /// <summary>
        /// Vrai quand la suggestion propose à la fois une combinaison et une option
        /// de majoration maximale.
        /// </summary>
        public bool SuggestionOffreDeuxObjectifs =>
            SuggestionCourante?.MajorationMax != null
            && SuggestionCourante.Changements.Count > 0;

        /// <summary>
        /// Empty unless the suggestion carries both a combination and a maximal-majoration option.
        /// </summary>
        public string SuggestionSecondObjectifLibelle
        {
            get
            {
                var mm = SuggestionCourante?.MajorationMax;
                if (mm == null || (SuggestionCourante?.Changements.Count ?? 0) == 0)
                    return string.Empty;

                // MajorationMax.Majoration est un total : on le compare à la majoration
                // de la combinaison optimale.
                var gainMajMax = mm.Majoration - SuggestionCourante!.MajorationOptimale;
                return $"Autre combinaison : +{gainMajMax:N2} DA de majoration en plus " +
                       $"(bénéfice {mm.EcartBenefice:N2} DA) — voir Détails";
            }
        }

        /// <summary>
        /// Dismisses the suggestion for the rest of this sale; see SuggestionIgnoree.
        /// </summary>
        public AppCommand IgnorerSuggestionCommand { get; }
        public AppCommand OuvrirDetailsSuggestionCommand { get; }
        public AppCommand OuvrirProduitsTueursCommand { get; }

        /// <summary>
        /// Visible seulement si le paramètre est coché et que la formule de l'officine
        /// inclut la majoration CHIFA.
        /// </summary>
        public bool ProduitsTueursDisponibles =>
            (ParametresCache.Current?.AfficherTueursMajorationChifa ?? false)
            && FormuleOfficine.Inclut("chifa-majoration");

        /// <summary>
        /// Called when the majoration-loss parameters are saved: availability is re-read and the
        /// prediction rerun.
        /// </summary>
        private void OnParametresTueursSaved()
        {
            RaisePropertyChanged(nameof(ProduitsTueursDisponibles));
            PlanifierPredictionTueurs();
        }

        /// <summary>
        /// Opens the majoration-loss dialog with the CNAS codes of the grid's reimbursed, non-InfTR
        /// lines, without duplicates, along with the latest prediction.
        /// </summary>
        private void OuvrirProduitsTueurs()
        {
            var codes = LigneSortieViewModel?.ProjectedEntities?
                .OfType<LigneSortieChifaSet>()
                .Where(l => l.IsRembourse && !l.IsInfTR && !string.IsNullOrWhiteSpace(l.CodeCNAS))
                .Select(l => l.CodeCNAS!)
                .Distinct()
                .ToList()
                ?? new List<string>();

            ProduitsTueursDialog.Afficher(_dialogService, codes, TueursProbables);
        }

        /// <summary>
        /// Publishes the three derived properties only when the list actually changed.
        /// </summary>
        public IReadOnlyList<TueurProbable> TueursProbables
        {
            get => _tueursProbables;
            private set
            {
                if (!SetProperty(ref _tueursProbables, value ?? Array.Empty<TueurProbable>()))
                    return;
                RaisePropertyChanged(nameof(TueursProbablesBandeau));
                RaisePropertyChanged(nameof(HasTueursProbables));
                RaisePropertyChanged(nameof(TueursProbablesTitre));
            }
        }

        /// <summary>
        /// Les trois premiers groupes de tueurs, pour le bandeau.
        /// </summary>
        public IReadOnlyList<MoleculeProbableItem> TueursProbablesBandeau =>
            MoleculeProbableItem.Grouper(_tueursProbables).Take(3).ToList();

        public bool HasTueursProbables => _tueursProbables.Count > 0;

        /// <summary>
        /// The title adds the total count only when more products exist than the three groups
        /// shown.
        /// </summary>
        public string TueursProbablesTitre =>
            _tueursProbables.Count > 3
                ? $"Tueurs de majoration probables sur cette ordonnance — {_tueursProbables.Count} produits en tout"
                : "Tueurs de majoration probables sur cette ordonnance";

        /// <summary>
        /// Nombre de lignes remboursées de la vente au dernier recalcul.
        /// </summary>
        public int NbLignesTueuses
        {
            get => _nbLignesTueuses;
            private set => SetProperty(ref _nbLignesTueuses, value);
        }

        /// <summary>
        /// Recalcule en arrière-plan les produits probables faisant perdre la majoration,
        /// à partir de la facture en cours.
        /// </summary>
        private async void PlanifierPredictionTueurs()
        {
            // Cancelled before the guards, so a pending run cannot publish after the feature
            // becomes unavailable.
            _predictionTueursCts?.Cancel();

            // When unavailable, signed or offline, the list and count are cleared right away.
            if (!ProduitsTueursDisponibles || IsFactureSignee || !IsChifaDbConnected)
            {
                TueursProbables = null;
                NbLignesTueuses = 0;
                return;
            }

            var lignes = LigneSortieViewModel?.ProjectedEntities?
                .OfType<LigneSortieChifaSet>()
                .ToList()
                ?? new List<LigneSortieChifaSet>();

            // Counted before the no-data check below, so the count is kept even when no prediction
            // is made.
            NbLignesTueuses = lignes.Count(l => l.IsRembourse && !l.IsInfTR);

            var codesCnas = lignes
                .Select(l => l.CodeCNAS)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .ToList();

            // The insured number is taken first from the card at the counter, then the attached
            // client, then the CHIFA context. The beneficiary rank follows the same order without
            // the card.
            var numeroAssure = CarteChifaState.Carte?.NSS?.Trim();
            if (string.IsNullOrWhiteSpace(numeroAssure)) numeroAssure = CurrentChifaClient?.NSS?.Trim();
            if (string.IsNullOrWhiteSpace(numeroAssure)) numeroAssure = _chifaContext?.NumeroAssurance?.Trim();
            var rangBeneficiaire = CurrentChifaClient?.Rang?.Trim();
            if (string.IsNullOrWhiteSpace(rangBeneficiaire)) rangBeneficiaire = _chifaContext?.GetRangBeneficiaire()?.Trim();

            // Rien à prédire : pas d'assuré lu et aucun code.
            if (string.IsNullOrWhiteSpace(numeroAssure) && codesCnas.Count == 0)
            {
                TueursProbables = null;
                return;
            }

            var cts = new CancellationTokenSource();
            _predictionTueursCts = cts;

            try
            {
                // The pause lets rapid edits supersede each other. A cancelled pause throws
                // OperationCanceledException, which is ignored below.
                await Task.Delay(300, cts.Token);
                _predictionTueurs ??= ContainerLocator.Container.Resolve<PredictionTueursService>();
                var tueurs = await _predictionTueurs.PredireAsync(
                    numeroAssure, rangBeneficiaire, codesCnas, cts.Token);
                // A run that was superseded while the service answered does not overwrite the
                // newer result.
                if (!cts.IsCancellationRequested)
                    TueursProbables = tueurs;
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Accessoire : jamais en travers de la vente.
            }
        }

        public AppCommand<LigneSortieChifaSet> AppliquerSuggestionLigneCommand { get; }

        /// <summary>
        /// Annote chaque ligne de la vente en cours de son lot suggéré.
        /// </summary>
        private void AnnoterSuggestionsSurLignes(SuggestionChifa? suggestion)
        {
            var lignes = LigneSortieViewModel?.ProjectedEntities?.OfType<LigneSortieChifaSet>().ToList();
            // An empty grid has nothing to annotate.
            if (lignes == null || lignes.Count == 0) return;

            Dictionary<int, ChangementLigne>? parLigne = suggestion?.Changements?
                .Where(c => c.GainLigne >= 1m)
                .GroupBy(c => c.LigneEntreesIdActuel)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.GainLigne).First());

            foreach (var l in lignes)
            {
                if (parLigne != null && parLigne.TryGetValue(l.LigneEntreesId, out var c))
                {
                    l.SuggestionLotId = c.LotSuggereId;
                    l.SuggestionLotCodeBarre = c.LotSuggereCodeBarre;
                    l.SuggestionLotNumero = c.LotSuggereLot;
                    l.SuggestionEstSubstitution = c.EstSubstitution;
                    l.SuggestionGain = c.GainLigne;
                    // For a substitution, the target is the suggested product's name; for a lot
                    // change of the same product, it is the line's own product name.
                    l.SuggestionCibleNom = c.EstSubstitution ? c.ProduitSuggereNom : l.Produit;
                }
                else if (l.HasSuggestionLigne)
                {
                    l.SuggestionCibleNom = null;
                    l.SuggestionGain = 0m;
                    l.SuggestionEstSubstitution = false;
                    l.SuggestionLotId = 0;
                    l.SuggestionLotCodeBarre = null;
                    l.SuggestionLotNumero = null;
                }
            }
        }

        /// <summary>
        /// Applies one line's suggested lot. It confirms substitutions, checks that the lot is
        /// still in stock in the principal depot, then asks the line view model to replace the lot
        /// at the line's current quantity.
        /// </summary>
        private async Task AppliquerSuggestionLigneAsync(LigneSortieChifaSet? ligne)
        {
            if (ligne == null || !ligne.HasSuggestionLigne)
                return;

            // Refused on a signed invoice, while an instance is in progress, or with the CHIFA
            // database down.
            if (IsFactureSignee || InstanceEnCours != null || !IsChifaDbConnected)
            {
                _dialogService.ShowWarning("Le changement est impossible sur une facture signée, une instance enregistrée, ou quand la base CHIFA est coupée.");
                return;
            }

            if (ligne.SuggestionEstSubstitution)
            {
                // The dialog answers through a callback; the completion source turns it into
                // something awaitable. Any answer other than OK counts as a refusal.
                var confirme = new TaskCompletionSource<bool>();
                _dialogService.ShowConfirmation(
                    $"Substituer « {ligne.Produit} » par « {ligne.SuggestionCibleNom} » ? " +
                    $"Le traitement prescrit sera remplacé par son générique.",
                    "Confirmation",
                    r => confirme.SetResult(r.Result == ButtonResult.OK));
                if (!await confirme.Task) return;
            }

            // Candidates are reloaded by barcode, and the exact suggested lot is picked by id. A
            // lot sold out since the suggestion was computed is reported instead of used.
            var lots = await _stockRepository.GetLigneEntreeDtoByCodeBarreAsync(ligne.SuggestionLotCodeBarre, DepotsCache.PrincipalId);
            var lot = lots.FirstOrDefault(d => d.Id == ligne.SuggestionLotId);
            if (lot == null)
            {
                _dialogService.ShowWarning("Ce lot n'est plus disponible en stock.");
                return;
            }

            await ((LigneSortieChifaViewModel)LigneSortieViewModel).RemplacerLotAsync(ligne, lot, ligne.Qte);
        }

        /// <summary>
        /// Opens the suggestion details dialog. It either dismisses the suggestion or applies the
        /// changes the pharmacist accepted there, one by one.
        /// </summary>
        private async Task OuvrirDetailsSuggestionAsync()
        {
            var suggestion = SuggestionCourante;
            if (suggestion == null) return;

            var retour = await SuggestionChifaDialog.PromptAsync(_dialogService, suggestion);

            // Dismissing hides the suggestion and clears it, which also removes the line
            // annotations.
            if (retour.Ignorer)
            {
                SuggestionIgnoree = true;
                SuggestionCourante = null;
                return;
            }

            // No changes are applied unless the dialog asked to apply and at least one change was
            // accepted.
            if (!retour.Appliquer || retour.ChangementsAcceptes.Count == 0)
                return;

            if (IsFactureSignee || InstanceEnCours != null || !IsChifaDbConnected)
            {
                _dialogService.ShowWarning("La suggestion ne peut pas être appliquée sur une facture signée, une instance enregistrée, ou quand la base CHIFA est coupée.");
                return;
            }

            var ligneVm = (LigneSortieChifaViewModel)LigneSortieViewModel;
            // Each accepted change is handled separately. A refused substitution, a line no longer
            // in the grid or a sold-out lot skips only that change.
            foreach (var changement in retour.ChangementsAcceptes)
            {
                if (changement.EstSubstitution)
                {
                    var confirme = new TaskCompletionSource<bool>();
                    _dialogService.ShowConfirmation(
                        $"Substituer « {changement.ProduitActuelNom} » par « {changement.ProduitSuggereNom} » ?\n" +
                        "Le traitement prescrit sera remplacé par son générique (majoration Type 1).",
                        "Confirmation",
                        r => confirme.SetResult(r.Result == ButtonResult.OK));
                    if (!await confirme.Task) continue;
                }

                // The line is found by the lot it currently holds; only the first such line is
                // changed.
                var ligne = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()
                                .FirstOrDefault(l => l.LigneEntreesId == changement.LigneEntreesIdActuel);
                if (ligne == null) continue;

                var lots = await _stockRepository.GetLigneEntreeDtoByCodeBarreAsync(changement.LotSuggereCodeBarre, DepotsCache.PrincipalId);
                var lot = lots.FirstOrDefault(d => d.Id == changement.LotSuggereId);
                if (lot == null) continue;

                // Uses the quantity stored in the change, not the line's current quantity.
                await ligneVm.RemplacerLotAsync(ligne, lot, changement.Qte);
            }
        }

        /// <summary>
        /// Cancels any pending calculation, clears and undismisses the suggestion, and asks the
        /// service to drop its cache, so the next sale starts fresh.
        /// </summary>
        private void ReinitialiserSuggestion()
        {
            _suggestionCts?.Cancel();
            SuggestionCourante = null;
            SuggestionIgnoree = false;
            _suggestionService?.InvaliderCache();
        }

        /// <summary>
        /// Requires both the suggestion parameter and a formula that includes the majoration
        /// feature.
        /// </summary>
        private static bool SuggestionMajorationActive =>
            (ParametresCache.Current?.SuggererMeilleursLotsChifa ?? false)
            && FormuleOfficine.Inclut("chifa-majoration");

        /// <summary>
        /// Recomputes the lot suggestion after a 300 ms pause, following the same
        /// cancel-and-recheck pattern as PlanifierPredictionTueurs. It is async void and swallows
        /// errors.
        /// </summary>
        private async void PlanifierRecalculSuggestion()
        {
            _suggestionCts?.Cancel();

            // A dismissed suggestion stays dismissed: no recalculation until
            // ReinitialiserSuggestion.
            if (!SuggestionMajorationActive || IsFactureSignee || SuggestionIgnoree)
            {
                SuggestionCourante = null;
                return;
            }

            var lignes = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>().ToList();
            if (lignes.Count == 0)
            {
                SuggestionCourante = null;
                return;
            }

            var cts = new CancellationTokenSource();
            _suggestionCts = cts;

            try
            {
                // Déclenché à chaque modification : on laisse passer les frappes rapprochées.
                await Task.Delay(300, cts.Token);

                // The rate may be stored as a percentage or a fraction. For example, 80 becomes
                // 0.80 and 0.9 stays 0.9, while zero or a negative value falls back to 0.80.
                var taux = Entity?.Taux ?? 0;
                if (taux > 1) taux /= 100m;
                if (taux <= 0) taux = 0.80m;

                // Option avancée : recherche aussi la majoration maximale.
                var balayageMajorationMax = ParametresCache.Current?.SuggererMajorationMaximaleChifa ?? false;
                // The grid snapshot taken before the pause is the one sent, together with the
                // normalised rate.
                var suggestion = await _suggestionService.CalculerAsync(lignes, taux, cts.Token, balayageMajorationMax);
                if (!cts.IsCancellationRequested)
                    SuggestionCourante = suggestion;
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Accessoire : jamais en travers de la vente.
            }
        }

        /// <summary>
        /// Annote les candidats de la recherche de lots avec la suggestion, pour les
        /// lignes CHIFA de la vente en cours.
        /// </summary>
        private async Task AnnoterCandidatsSuggestionAsync(IReadOnlyList<LigneStockDto> items, CancellationToken ct)
        {
            if (!SuggestionMajorationActive || IsFactureSignee) return;

            var lignes = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>().ToList();
            var taux = Entity?.Taux ?? 0;
            if (taux > 1) taux /= 100m;
            if (taux <= 0) taux = 0.80m;

            await _suggestionService.AnnoterCandidatsAsync(items, lignes, taux, ct);
        }
        #endregion

        #region Bases utilisées
        /// <summary>
        /// Both read the shared connection flag; OnChifaDbHealthChanged re-raises them when it
        /// changes.
        /// </summary>
        public bool IsChifaDbConnected => PrincipalViewModel.ChifaDbConnected;
        public bool IsChifaDbDisconnected => !PrincipalViewModel.ChifaDbConnected;

        private void OnChifaDbHealthChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(IsChifaDbConnected));
            RaisePropertyChanged(nameof(IsChifaDbDisconnected));
        }
        #endregion

        public OperationsCaisseViewModel OperationsCaisseViewModel { get; }

        /// <summary>
        /// Amount left for the insured to pay after signing; it also serves as the default payment
        /// amount.
        /// </summary>
        private decimal soldeCarte;
        private SortieVenteChifaSet? instanceEnCours;
        private bool isFactureSignee;

        public decimal SoldeCarte
        {
            get => soldeCarte;
            set => SetProperty(ref soldeCarte, value);
        }

        /// <summary>
        /// Raised once a payment step finishes. The constructor subscribes
        /// OnVenteChifaClotrueeHandler, which starts the next sale.
        /// </summary>
        public event EventHandler? OnVenteChifaClotruee;

        // L'instance en cours de règlement dans la vente.
        public SortieVenteChifaSet? InstanceEnCours
        {
            get => instanceEnCours;
            set => SetProperty(ref instanceEnCours, value);
        }

        /// <summary>
        /// Set to true at the end of SignerFactureChifaAction and back to false for each new sale.
        /// Most changes to the grid and suggestions are refused while it is true.
        /// </summary>
        public bool IsFactureSignee
        {
            get => isFactureSignee;
            set => SetProperty(ref isFactureSignee, value);
        }

        /// <summary>
        /// Settles the card balance. The NSS comes from the attached client, then from the CHIFA
        /// context. The payment terminal dialog asks how the balance is paid, and the sale closes
        /// when the payment is recorded.
        /// </summary>
        private async Task SolderCarteActionAsync()
        {
            // Nothing is due, so nothing happens and the sale stays open.
            if (SoldeCarte <= 0m)
                return;

            var nssDifferere = CurrentChifaClient?.NSS;
            if (string.IsNullOrEmpty(nssDifferere))
                nssDifferere = _chifaContext?.NumeroAssurance;
            if (string.IsNullOrEmpty(nssDifferere))
                return;

            // Demander au comptoir comment l'assuré paie son solde.
            var tpe = await DalvoNo.Modules.Sorties.Ventes.VenteLibre.PaiementTpeDialog.PromptAsync(_dialogService, SoldeCarte, true);
            // A null result means the dialog was cancelled; the sale stays open.
            if (tpe == null) return;

            await OperationsCaisseViewModel.SolderCarteAsync(nssDifferere, "", tpe.Value);

            OnVenteChifaClotruee?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Empêche deux encaissements simultanés (double clic).
        /// </summary>
        private bool _encaissementEnCours;

        /// <summary>
        /// Runs a payment only if none is running. The flag is reset in finally, so an exception
        /// does not block later payments.
        /// </summary>
        private async Task SansDoubleEncaissementAsync(Func<Task> encaissement)
        {
            if (_encaissementEnCours) return;
            _encaissementEnCours = true;
            try { await encaissement(); }
            finally { _encaissementEnCours = false; }
        }

        /// <summary>
        /// Records the insured's payment. It checks the credit threshold, closes at once when
        /// nothing is paid, confirms a partial payment, then writes a card payment or a plain cash
        /// entry.
        /// </summary>
        private async Task VerserClientAction(decimal montantTpe = 0m, bool seuilCreditJuge = false)
        {
            // The credit threshold check is skipped for returns, and when the caller already ran
            // it (the terminal path).
            if (!seuilCreditJuge && !Entity.IsRetour &&
                !await DerogationSeuilCredit.AutoriserEncaissementAsync(
                    _dialogService, Entity.ClientSetId, Entity.Id, Entity.Versement)) return;
            // A zero payment leaves the whole share on credit and just closes the sale.
            if (Entity.Versement == 0m)
            {
                // Rien à encaisser : la clôture normale suffit.
                OnVenteChifaClotruee?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Versement partiel : le reliquat de la part assuré reste dû.
            if (!Entity.IsRetour && Entity.Versement > 0m && Entity.Versement < Entity.TotalNet)
            {
                var reliquat = Entity.TotalNet - Entity.Versement;
                var confirmeReliquat = new TaskCompletionSource<bool>();
                _dialogService.ShowConfirmation(
                    $"Le client verse {Entity.Versement:N2} sur {Entity.TotalNet:N2}. " +
                    $"Le reliquat de {reliquat:N2} restera sur son crédit. Continuer ?",
                    "Confirmation",
                    r => confirmeReliquat.SetResult(r.Result == ButtonResult.OK));
                if (!await confirmeReliquat.Task)
                    return;
            }

            // Le NSS de la carte est privilégié pour le journal de caisse.
            var nssEncaissement = CurrentChifaClient?.NSS;
            if (string.IsNullOrEmpty(nssEncaissement))
                nssEncaissement = _chifaContext?.NumeroAssurance;

            // A card payment needs a positive amount, an NSS and an attached client. Otherwise a
            // generic cash entry is written through the cash view model.
            if (Entity.Versement > 0m && !string.IsNullOrEmpty(nssEncaissement) && Entity.ClientSetId is int clientId)
                await OperationsCaisseViewModel.VerserCarteAsync(clientId, nssEncaissement, Entity.Versement, montantTpe, "");
            else
            {
                OperationsCaisseViewModel.NouveauCommand.Execute();
                OperationsCaisseViewModel.Entity.ClientSetId = Entity.ClientSetId;
                OperationsCaisseViewModel.Entity.Montant = Entity.Versement;
                // The terminal share is clamped between 0 and the payment: 500 on a payment of 300
                // records 300, and a negative value records 0.
                OperationsCaisseViewModel.Entity.MontantTPE = Math.Max(0, Math.Min(montantTpe, Entity.Versement));
                OperationsCaisseViewModel.Entity.TypeOperationCaisse = TypeOperationCaisse.Entree;
                OperationsCaisseViewModel.Entity.MotifOperationCaisse = MotifOperationCaisse.VenteChifa;
                OperationsCaisseViewModel.ValiderCommand.Execute();
            }
            OnVenteChifaClotruee?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Leaves the whole insured share on credit: after a threshold check with a zero payment,
        /// Versement is set to zero and the sale closes.
        /// </summary>
        private async Task CreditTotalActionAsync()
        {
            if (!Entity.IsRetour && !await DerogationSeuilCredit.AutoriserEncaissementAsync(
                    _dialogService, Entity.ClientSetId, Entity.Id, 0m)) return;
            Entity.Versement = 0m;
            OnVenteChifaClotruee?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pays through the card terminal. A positive payment and a threshold check come first,
        /// then the terminal dialog and its confirmation; cancelling either stops the payment.
        /// </summary>
        private async Task VerserClientTpeActionAsync()
        {
            if (Entity.Versement <= 0m) return;
            if (!await DerogationSeuilCredit.AutoriserEncaissementAsync(
                    _dialogService, Entity.ClientSetId, Entity.Id, Entity.Versement)) return;

            var paiement = await DalvoNo.Modules.Sorties.Ventes.VenteLibre.PaiementTpeDialog.PromptAsync(_dialogService, Entity.Versement, false);
            if (paiement == null)
                return;
            if (!await DalvoNo.Modules.Sorties.Ventes.VenteLibre.PaiementTpeDialog.ConfirmerEncaissementAsync(_dialogService, Entity.Versement, paiement.Value))
                return;

            // The threshold was already checked above, so VerserClientAction is told not to ask
            // again.
            await VerserClientAction(paiement.Value, seuilCreditJuge: true);
        }

        /// <summary>
        /// Exécute un traitement CHIFA sans laisser une exception fermer l'application.
        /// </summary>
        private async Task SansFermerLApplicationAsync(Func<Task> traitement, string contexte)
        {
            try
            {
                await traitement();
            }
            catch (Exception ex)
            {
                CrashReporter.Report(ex, "CHIFA — " + contexte);
                LigneSortieViewModel?.MultiLevelSearchViewModel?.ShowToast("Échec pendant " + contexte + " : " + ex.Message, 10);
            }
        }
        
        /// <summary>
        /// Reloads the instance list with the current client's unsettled instances. Without a
        /// client, the predicate matches nothing and the list empties.
        /// </summary>
        private void RafraichirInstancesDuClient()
        {
            RefreshPredicate = Entity?.ClientSetId > 0
                ? l => l.ClientSetId == Entity.ClientSetId && l.IsInstance && !l.IsInstanceReglee
                : l => false;
            RefreshCommand.Execute();
        }
        
        /// <summary>
        /// Reacts to two changes of the sale: an instance becoming settled, and a change of client.
        /// </summary>
        public override async Task EntityPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            await base.EntityPropertyChangedHandler(sender, e);

            if (e.PropertyName == nameof(SortieVenteChifaSet.IsInstanceReglee))
            {
                if (sender is SortieVenteChifaSet sortieChifa &&
                    sortieChifa.IsInstance &&
                    sortieChifa.IsInstanceReglee)
                {
                    // L'instance vient d'être réglée : on la retire de la grille d'instances chargées.
                    var removeInstance = ProjectedEntities.FirstOrDefault(i => i.Id == sortieChifa.Id) as SortieVenteChifaSet;
                    if (removeInstance != null)
                        ProjectedEntities.Remove(removeInstance);
                }
            }

            // Changement de client : instances et historique sont rechargés.
            if (e.PropertyName == nameof(SortieVenteChifaSet.ClientSetId))
            {
                // A new client means other open instances and another consumption history.
                RafraichirInstancesDuClient();
                RafraichirHistoriqueConsommation();
            }
        }

        /// <summary>
        /// After the base class recomputes totals, three steps follow in order. Lots removed from
        /// the grid are released, the sale's aggregates are rebuilt from the grid, and both
        /// background predictions are rescheduled.
        /// </summary>
        protected override void TotalsUpdateRequestedHandler(object? sender, EventArgs e)
        {
            base.TotalsUpdateRequestedHandler(sender, e);
            // Runs before the aggregates are rebuilt, so a lot just removed from the grid also
            // stops being counted as taken.
            ReconcilierPrelevements();

            var vente = Entity;
            if (vente != null)
            {
                var lignes = new List<LigneSortieChifaSet>();
                lignes.AddRange(LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>());
                vente.RecalculerAggregatsLignes(lignes);
            }

            PlanifierRecalculSuggestion();
            PlanifierPredictionTueurs();
        }

        /// <summary>
        /// L'historique de la puce est reçu en arrière-plan : on rafraîchit le bandeau,
        /// ou on signale l'échec de lecture.
        /// </summary>
        private void OnHistoriquePuceRecu(string? echec)
        {
            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => OnHistoriquePuceRecu(echec)));
                return;
            }

            try
            {
                if (echec != null) HistoriqueConsommation.SignalerEchecPuce(echec);
                else RafraichirHistoriqueConsommation();
            }
            catch { }
        }

        /// <summary>
        /// Alimente le bandeau « consommés » de l'assuré de la vente : par bénéficiaire
        /// quand son rang est connu, sinon pour toute la carte.
        /// </summary>
        private void RafraichirHistoriqueConsommation()
        {
            // Runs the majoration-loss prediction first, whatever happens below; it clears itself
            // when the database is down.
            PlanifierPredictionTueurs();

            try
            {
                // Base coupée : on dit pourquoi au lieu de laisser croire que
                // rien n'a jamais été consommé.
                if (!IsChifaDbConnected)
                {
                    HistoriqueConsommation.SignalerBaseIndisponible();
                    return;
                }

                var nss = CarteChifaState.Carte?.NSS?.Trim();
                if (string.IsNullOrWhiteSpace(nss)) nss = CurrentChifaClient?.NSS?.Trim();
                if (string.IsNullOrWhiteSpace(nss)) nss = _chifaContext?.NumeroAssurance?.Trim();
                // With no insured number anywhere, the banner is reset instead of showing the
                // previous insured.
                if (string.IsNullOrWhiteSpace(nss)) { HistoriqueConsommation.Reinitialiser(); return; }

                var rang = CurrentChifaClient?.Rang?.Trim();
                if (string.IsNullOrWhiteSpace(rang)) rang = _chifaContext?.GetRangBeneficiaire()?.Trim();

                if (!string.IsNullOrWhiteSpace(rang))
                {
                    // The name comes from the attached client record when present, otherwise from
                    // the CHIFA context. An empty name falls back to the NSS and rank in the
                    // label.
                    var nomBenef = CurrentChifaClient != null
                        ? (CurrentChifaClient.Nom + " " + CurrentChifaClient.Prenom).Trim()
                        : (_chifaContext?.GetNomBeneficiaire() + " " + _chifaContext?.GetPrenomBeneficiaire()).Trim();

                    HistoriqueConsommation.ChargerParBeneficiaireAsync(
                        nss, rang,
                        string.IsNullOrWhiteSpace(nomBenef) ? $"NSS {nss} ({rang})" : $"{nomBenef} ({rang})",
                        Entity?.ClientSetId ?? 0);
                }
                else
                {
                    // Bénéficiaire non identifié : toute la carte.
                    HistoriqueConsommation.ChargerParNssAsync(nss,
                        string.IsNullOrWhiteSpace(CarteAssureNom)
                            ? $"NSS {nss} — toute la carte"
                            : $"{CarteAssureNom} — toute la carte",
                        Entity?.ClientSetId ?? 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts only a saved line (id above zero) dragged between two different instances.
        /// </summary>
        public bool CanAccept(object ligne, object source, object target)
        {
            return ligne is LigneSortieChifaSet l && l.Id > 0
                   && source is SortieVenteChifaSet s
                   && target is SortieVenteChifaSet t
                   && s.Id != t.Id;
        }

        /// <summary>
        /// Repeats the checks of CanAccept, then starts the transfer without waiting for it.
        /// </summary>
        public void Accept(object ligne, object source, object target)
        {
            if (ligne is LigneSortieChifaSet l
                && source is SortieVenteChifaSet s
                && target is SortieVenteChifaSet t
                && s.Id != t.Id)
            {
                _ = TransfererLigneVersInstanceAsync(l, s, t);
            }
        }

        /// <summary>
        /// Moves a line to another instance in the database first. The in-memory collections change
        /// only if that succeeds, so the screen never shows a move that was not saved.
        /// </summary>
        private async Task TransfererLigneVersInstanceAsync(LigneSortieChifaSet ligne, SortieVenteChifaSet source, SortieVenteChifaSet cible)
        {
            try
            {
                await _sortieVenteChifaRepository.TransfererLigneVersInstanceAsync(ligne.Id, cible.Id);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("Échec du transfert : " + ex.Message, "Erreur");
                return;
            }

            source.LigneSortieSets.Remove(ligne);
            // The line's owner id is updated to match the database after the move.
            ligne.SortieId = cible.Id;
            cible.LigneSortieSets.Add(ligne);
            _dialogService.ShowSuccess($"« {ligne.Produit} » transféré vers l'instance du {cible.Date:dd/MM/yyyy HH:mm}.", "Succès");
        }

        #region Comportement au branchement sur la signalétique

        /// <summary>
        /// Une réinitialisation de la facture est demandée : ignorée si la facture est déjà signée.
        /// </summary>
        private void OnFactureReinitialisationRequiseHandler(object? sender, EventArgs e)
        {
            // A signed invoice stays on screen for its payment steps, so a reset request is
            // ignored then.
            if (IsFactureSignee)
                return;

            // Otherwise, the reset is the same as closing the sale.
            OnVenteChifaClotrueeHandler(sender, e);
        }

        /// <summary>
        /// Clôture de la vente CHIFA : nouvelle vente, sans client, prête pour la facture suivante.
        /// </summary>
        private void OnVenteChifaClotrueeHandler(object? sender, EventArgs e)
        {
            // Creates the new sale through the base command, which also runs AfterNouveauHandler.
            NouveauCommand.Execute();
            // The new sale starts with an empty grid, emptied once the new Entity is in place so the
            // totals recomputed on the way are the new sale's, not the closed one's.
            LigneSortieViewModel.ProjectedEntities.Clear();
            // The new sale starts without a client, so the instance list reloaded next is empty.
            Entity.ClientSetId = null;

            RafraichirInstancesDuClient();

            IsFactureSignee = false;
            DateSoinAlerteOverlay.Masquer();
            // Hidden directly; the next card read or invoice recomputes it.
            IsCarteInfoVisible = false;
            // Nouveau cycle de facture : le prochain basculement de DétailsFacture
            // doit être répercuté même s'il est identique au précédent.
            _dernierEtatDetailsFacture = null;
            MettreAJourVisibiliteFacturesChifa();

            // Facture suivante : le focus revient sur la saisie du code-barres
            ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
        }

        #endregion
        
        /// <summary>
        /// Builds the view model and connects it to the rest of the program. Helpers are resolved
        /// from the container, the commands are created, and handlers are subscribed to static
        /// events for card reads, database health, DétailsFacture toggles and invoice lifecycle.
        /// </summary>
        public ChifaIntegreViewModel(SortieVenteChifaRepository sortieVenteChifaRepository, LigneSortieChifaSetRepository ligneSortieRepository, LigneSortieChifaViewModel ligneSortieViewModel, IForeignKeyCacheService foreignKeyCacheService, ClientsRepository clientsRepository, IDialogService dialogService, Repository<OperationCaisseSet> operationCaisseRepository, OperationsCaisseViewModel operationsCaisseViewModel)
            // The signed sale stays on screen: the card balance and the payment steps read it.
            : base(sortieVenteChifaRepository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService, keepEntityForModification: true)
        {
            _dialogService = dialogService;
            _clientsRepository = clientsRepository;
            _sortieVenteChifaRepository = sortieVenteChifaRepository;
            _operationCaisseRepository = operationCaisseRepository;
            OperationsCaisseViewModel = operationsCaisseViewModel;
            _vendeursFactures = new VendeurFactureChifa();

            _suggestionService = ContainerLocator.Container.Resolve<ChifaSuggestionService>();
            _stockRepository = ContainerLocator.Container.Resolve<DalvoNo.Modules.Produits.Lots.StockRepository>();
            // The consumption banner gets factories rather than instances: each query opens its
            // own database context and re-reads the endpoint addresses from saved settings.
            HistoriqueConsommation = new ChifaHistoriqueConsommationViewModel(
                new HistoriqueConsommationRepository(() => new ChifaOfficineContext()),
                new ChifaHistoriqueCnasService(() => new ChifaOfficineContext(),
                    () => SettingsService.Load()?.ChifaApiCnasUrl,
                    () => SettingsService.Load()?.ChifaHistoriqueSoapUrl));
            FacturesChifa = new FacturesChifaPanelViewModel();
            _factureHistoriqueRepository = ContainerLocator.Container.Resolve<FactureExplorationRepository>();

            IgnorerSuggestionCommand = new AppCommand(() => { SuggestionIgnoree = true; SuggestionCourante = null; });
            OuvrirDetailsSuggestionCommand = new AppCommand(async () => await OuvrirDetailsSuggestionAsync());
            OuvrirProduitsTueursCommand = new AppCommand(OuvrirProduitsTueurs);
            OuvrirHistoriqueConsommationCommand = new AppCommand(() => new ChifaHistoriqueConsommationView { DataContext = HistoriqueConsommation }.Show());
            ParametresTueursActivityChanger.SauvegardeEnregistree += OnParametresTueursSaved;
            AppliquerSuggestionLigneCommand = new AppCommand<LigneSortieChifaSet>(async l => await AppliquerSuggestionLigneAsync(l));
            // Lets the search view annotate its lot candidates with the suggestion before showing
            // them.
            LigneSortieViewModel.MultiLevelSearchViewModel.AnnotateurLots = AnnoterCandidatsSuggestionAsync;

            EnvoyerVersChifaCommand = new AppCommand(async () =>
                await ((LigneSortieChifaViewModel)LigneSortieViewModel).EnvoyerVersChifaAsync(
                    LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()));
            SignerFactureChifaCommand = new AppCommand(async () =>
                await SansFermerLApplicationAsync(SignerFactureChifaAction, "la signature de la facture CHIFA"));
            SolderCarteCommand = new AppCommand(async () => await SansDoubleEncaissementAsync(SolderCarteActionAsync));
            VerserClientCommand = new AppCommand(async () => await SansDoubleEncaissementAsync(() => VerserClientAction()));
            VerserClientTpeCommand = new AppCommand(async () => await SansDoubleEncaissementAsync(VerserClientTpeActionAsync));
            CreditTotalCommand = new AppCommand(async () => await SansDoubleEncaissementAsync(CreditTotalActionAsync));
            PrepareInstanceCommand = new AppCommand<SortieVenteChifaSet>(async l => await PrepareInstanceAction(l));
            SaveInstanceCommand = new AppCommand(async () => await SaveInstanceActionAsync());
            NewInstanceCommand = new AppCommand(NewInstanceAction);
            AnnulerInstanceCommand = new AppCommand(async () => await AnnulerInstanceActionAsync());
            FermerRejetsCarteCommand = new AppCommand(() => RejetsCarteMasques = true);

            AjouterSelectionInstancesCommand = new AppCommand(AjouterSelectionInstancesAction);
            // Each step changes the line's selected quantity by one unit; the line raises
            // SelectionVenteChangee, which refreshes the summary.
            IncrementerSelectionCommand = new AppCommand<LigneSortieChifaSet>(l => { if (l != null) l.QteSelectionVente += 1m; });
            DecrementerSelectionCommand = new AppCommand<LigneSortieChifaSet>(l => { if (l != null) l.QteSelectionVente -= 1m; });

            // Fires on every change to the instance list. It raises InstancesDeployees when the
            // list is not empty and never lowers it.
            ProjectedEntities.CollectionChanged += (_, _) =>
            {
                if (ProjectedEntities.Count > 0)
                    InstancesDeployees = true;
            };
            // The client's open instances come with their lines (and their products' names), from
            // which lots are taken.
            Includs = [nameof(SortieVenteChifaSet.LigneSortieSets),
                $"{nameof(SortieVenteChifaSet.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.Produit)}"];
            // A quantity ticked or changed on an instance line updates the selection summary.
            LigneSortieChifaSet.SelectionVenteChangee += PublierEtatSelectionInstances;

            // Any payment step that closes the sale leads here to start the next one.
            OnVenteChifaClotruee += OnVenteChifaClotrueeHandler;
            AfterNouveau += AfterNouveauHandler;

            // Stores the lot-move task when the repository finishes a validation; signing awaits
            // it.
            sortieVenteChifaRepository.ApresValidationPrelevements += ApresValidationPrelevementsHandler;
            CarteChifaState.CarteChanged += OnCarteChifaChanged;
            CarteChifaState.LectureCommencee += OnLectureCarteCommencee;
            CarteChifaState.HistoriquePuceRecu += OnHistoriquePuceRecu;
            ChifaContext.DetailsFactureEnabledChanged += OnDetailsFactureEnabledChangedHandler;

            // Surveiller la disponibilité de la base CHIFA.
            PrincipalViewModel.ChifaDbHealthChanged += OnChifaDbHealthChanged;

            // The invoice lifecycle events drive the sale: opening, a new invoice, a signature,
            // and a reset request.
            GarreDex.Core.ChifaCRUD.NewVenteChifaRecordAmorced += OnVenteChifaOuverteHandler;
            GarreDex.Core.ChifaCRUD.NouvelleFactureChifa += OnNouvelleFactureChifaHandler;
            GarreDex.Core.ChifaCRUD.FactureSignee += OnFactureSigneeHandler;
            GarreDex.Core.ChifaCRUD.FactureReinitialisationRequise += OnFactureReinitialisationRequiseHandler;
        }
        
        /// <summary>
        /// One lot copied from an instance: the clone in the grid, its source line id, source
        /// instance id and quantity taken.
        /// </summary>
        private sealed record PrelevementEcran(LigneSortieChifaSet Affiche, int LigneId, int InstanceId, decimal Qte);
        
        /// <summary>
        /// Records the signed invoice in this order: refuse an empty grid, confirm a missing
        /// number, confirm the invoice exists in CHIFA, attach the beneficiary, stamp the sale, set
        /// aside lots taken from instances, validate, await their move, reload instances, then
        /// compute the amount due.
        /// </summary>
        private async Task SignerFactureChifaAction()
        {
            // Une facture sans ligne ne doit jamais être enregistrée en silence.
            if (LigneSortieViewModel.ProjectedEntities.Count == 0)
            {
                _dialogService.ShowMessage(
                    "Cette facture ne contient aucune ligne : il n'y a rien à enregistrer." + Environment.NewLine +
                    Environment.NewLine +
                    "Si elle a bien été signée dans CHIFA, saisissez ses lignes puis réessayez, ou reprenez-la avec « Importer une facture CHIFA ».",
                    "Facture vide");
                return;
            }

            // A missing number is only a warning: the pharmacist may still record the sale.
            if (string.IsNullOrWhiteSpace(_chifaContext?.NumeroFacture))
            {
                var poursuivre = await ConfirmerAuPharmacienAsync(
                    "Le numéro de facture n'a pas pu être lu depuis CHIFA." + Environment.NewLine + Environment.NewLine +
                    "Enregistrée sans numéro, cette vente n'apparaîtra PAS dans le journal des ventes CHIFA." + Environment.NewLine +
                    "Enregistrer quand même ?");
                if (!poursuivre)
                    return;
            }

            // Le SDK dit « signée » ; seule la base le prouve.
            if (!await FacturePersisteeDansChifaAsync(_chifaContext?.NumeroFacture))
                return;

            // Attaches a beneficiary only when the sale has none. CurrentChifaClient is kept if it
            // was already set.
            if ((Entity.ClientSetId ?? 0) == 0 && _chifaContext != null)
            {
                var beneficiaire = await RattacherBeneficiaireAsync(
                    _chifaContext.NumeroAssurance,
                    _chifaContext.GetRangBeneficiaire(),
                    _chifaContext.CPAssure,
                    _chifaContext.GetNomBeneficiaire(),
                    _chifaContext.GetPrenomBeneficiaire(),
                    _chifaContext.DateNaissBenefText,
                    _chifaContext.FinDroitsBenef,
                    _chifaContext.TauxBenef);
                if (CurrentChifaClient == null)
                    CurrentChifaClient = beneficiaire;
            }

            // Zero when no till session is open.
            Entity.SessionSetId = PrincipalViewModel.SessionCaisse?.Id ?? 0;
            Entity.NumeroFacture = _chifaContext?.NumeroFacture;
            // An existing signature date, such as one on a reloaded instance, is kept.
            Entity.DateSignature ??= DateTime.Now;
            _vendeursFactures.Appliquer(Entity, _chifaContext?.NumeroFacture);
            // A loaded instance becomes settled by this signature; a plain sale stays unsettled.
            Entity.IsInstanceReglee = Entity.IsInstance;
            if (InstanceEnCours != null)
                InstanceEnCours.IsInstanceReglee = true;

            // Lots taken from instances must leave the grid before ValiderIPKableAction saves the
            // sale. They are recorded as requests and moved onto the saved sale afterwards by
            // ApresValidationPrelevementsHandler. The sale's totals follow the grid (each change of
            // the sale recomputes them from it), so it is first saved without those lots; the move,
            // awaited below, adds them and corrects its totals in the database.
            if (_prelevements.Count > 0)
            {
                // Les lots prélevés sont rattachés aux instances après la validation :
                // ils sortent de la grille avant l'enregistrement de la vente.
                var lignesVente = LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>().ToList();
                // Each taken lot becomes a request for the repository, applied after validation.
                _demandesPrelevementEnCours = _prelevements
                    .Select(p => new SortieVenteChifaRepository.PrelevementVenteDemande(p.LigneId, p.InstanceId, p.Qte))
                    .ToList();
                var affichees = _prelevements.Select(p => p.Affiche).ToList();
                // Cleared before the clones are removed from the grid. Otherwise the next totals
                // update would treat each removal as the pharmacist undoing a lot and release its
                // source line.
                _prelevements.Clear();
                foreach (var affichee in affichees)
                    LigneSortieViewModel.ProjectedEntities.Remove(affichee);

                // The totals are set from the remaining lines so the sale is saved without the
                // taken lots.
                Entity.TotalSortie = lignesVente.Sum(l => l.TotalVente);
                Entity.TotalMarge = lignesVente.Sum(l => l.TotalMajoration);
                Entity.RecalculerAggregatsLignes(lignesVente);
            }

            // Validation raises the repository's after-validation event, which stores the move
            // task awaited just below.
            await ValiderIPKableAction(null);
            if (_prelevementApresValidation != null)
                await _prelevementApresValidation;
            // The base list added the saved sale to the held instances; they are reloaded.
            RafraichirInstancesDuClient();

            var sortie = (SortieVenteChifaSet)LigneSortieViewModel.SortieSet;
            var nss = CurrentChifaClient?.NSS;
            if (string.IsNullOrEmpty(nss))
                nss = _chifaContext?.NumeroAssurance;

            // The amount due at the till comes from the balances of every client record sharing
            // the NSS, together with this invoice's net total, read back from the database: the
            // in-memory one follows the grid, without the lots moved from instances.
            var totalNet = (await _sortieVenteChifaRepository.GetByIdAsync(sortie.Id))?.TotalNet ?? sortie.TotalNet;
            // The amount due combines the balances of every client record sharing the NSS with the
            // invoice total read back from the database; the helper's own rule is not shown here.
            SoldeCarte = SoldeCarteChifa.Calculer(await SoldesDuFoyerAsync(nss, sortie.ClientSetId), totalNet);
            // The amount due is also the default payment entered for the insured.
            Entity.Versement = SoldeCarte;
            IsFactureSignee = true;
        }

        /// <summary>
        /// Returns the balances to combine: every client record with this NSS, or else the single
        /// record with this id, or else an empty list.
        /// </summary>
        private async Task<IReadOnlyCollection<decimal>> SoldesDuFoyerAsync(string? nss, int? clientId)
        {
            if (!string.IsNullOrWhiteSpace(nss))
                return (await _clientsRepository.GetAllAsync(clientSet => clientSet.NSS == nss))
                    .Select(clientSet => clientSet.Solde)
                    .ToList();

            if (clientId > 0)
                return (await _clientsRepository.GetAllAsync(clientSet => clientSet.Id == clientId))
                    .Select(clientSet => clientSet.Solde)
                    .ToList();

            return Array.Empty<decimal>();
        }

        /// <summary>
        /// Cancels the instance in progress. A saved instance also empties the CHIFA temporary list
        /// and restarts the sale for the same client; an unsaved one is only forgotten.
        /// </summary>
        private async Task AnnulerInstanceActionAsync()
        {
            if (InstanceEnCours != null && InstanceEnCours.Id > 0)
            {
                await ChifaCRUD.ViderLaListeTempChifaAsync(_chifaContext);
                int clientId = Entity.ClientSetId.Value;
                NouveauCommand.Execute();
                Entity.ClientSetId = clientId;
            }
            InstanceEnCours = null;
        }

        /// <summary>
        /// Loads an open instance into the sale for settlement. It is refused while lots from other
        /// instances sit in the grid.
        /// </summary>
        private async Task PrepareInstanceAction(SortieVenteChifaSet sortieVenteChifa)
        {
            if (_prelevements.Count > 0)
            {
                _dialogService.ShowMessage("Des lots d'instances sont déjà prélevés vers cette vente. Retirez-les de la grille avant de charger une instance entière.");
                return;
            }

            // The CHIFA temporary list is emptied first, so only the instance's lines go to the
            // invoice.
            await ChifaCRUD.ViderLaListeTempChifaAsync(_chifaContext);
            // Awaited, so the invoice number and rate go on the loaded instance.
            await UpdateAction(sortieVenteChifa);
            // Its lines are shown as when a sale is opened (OnNavigatedTo).
            LigneSortieViewModel.RefreshPredicate = l => l.SortieId == sortieVenteChifa.Id;
            LigneSortieViewModel.RefreshCommand.Execute();
            // The current invoice's number and rate replace those stored on the instance.
            Entity.NumeroFacture = _chifaContext.NumeroFacture;
            Entity.Taux = _chifaContext.TauxBenef;
            InstanceEnCours = sortieVenteChifa;
            // Puts the focus back on barcode entry for the next scan.
            ChifaCRUD.RaiseCodeBarreInputRequestedEvent();
        }

        /// <summary>
        /// Vérifie que la facture existe bien dans la base CHIFA, avec quelques
        /// essais rapprochés ; sinon le pharmacien décide.
        /// </summary>
        private async Task<bool> FacturePersisteeDansChifaAsync(string? numeroFacture)
        {
            // A missing number cannot be checked and was already confirmed by the caller.
            if (string.IsNullOrWhiteSpace(numeroFacture))
                return true;

            for (int essai = 0; essai < 4; essai++)
            {
                try
                {
                    if (await _factureHistoriqueRepository.ExisteAsync(numeroFacture!))
                        return true;
                }
                catch (Exception ex)
                {
                    // La base est injoignable : on ne sait pas, le pharmacien tranche.
                    var poursuivre = await ConfirmerAuPharmacienAsync(
                        $"Impossible de joindre la base CHIFA pour vérifier que la facture " +
                        $"N° {numeroFacture} y est enregistrée ({ex.Message}).{Environment.NewLine}{Environment.NewLine}" +
                        "Enregistrer quand même cette vente dans DalvoNo ?");
                    // The pharmacist's answer decides: the check is not retried after a connection
                    // error.
                    return poursuivre;
                }

                if (essai < 3)
                {
                    await Task.Delay(400);
                }
            }

            return await ConfirmerAuPharmacienAsync(
                "La facture N° " + numeroFacture + " est INTROUVABLE dans la base CHIFA." + Environment.NewLine + Environment.NewLine +
                "Si la signature a échoué côté CHIFA, l'enregistrer ici sortirait le stock sans remboursement possible." + Environment.NewLine +
                "Enregistrer quand même ?");
        }

        /// <summary>
        /// Asks a yes/no question and waits for the answer, treating anything but OK as no.
        /// </summary>
        private async Task<bool> ConfirmerAuPharmacienAsync(string message)
        {
            // La fenêtre principale revient au premier plan pour que la question soit vue.
            Application.Current?.MainWindow?.Activate();

            var reponse = new TaskCompletionSource<bool>();
            _dialogService.ShowConfirmation(message, "Confirmation",
                r => reponse.SetResult(r.Result == ButtonResult.OK));

            return await reponse.Task;
        }

        /// <summary>
        /// After the CHIFA signature, reads its result. A refusal offers to hold the sale as an
        /// instance; any other result, or an error while reading it, goes on to record the signed
        /// invoice.
        /// </summary>
        private async void OnFactureSigneeHandler(object? s, EventArgs e)
        {
            try
            {
                var (action, messageCnas) = await SignatureFactureChifa.LireAsync();
                if (action == ResultatSignatureChifa.Echouee)
                {
                    await ProposerInstanceApresEchecSignatureAsync(messageCnas);
                    return;
                }
            }
            catch (Exception) { }

            SignerFactureChifaCommand.Execute();
        }

        /// <summary>
        /// CHIFA vient de refuser la signature de la facture. On propose de basculer
        /// la vente en instance pour pouvoir la signer plus tard.
        /// </summary>
        private async Task ProposerInstanceApresEchecSignatureAsync(string message)
        {
            // With an empty grid, or with lots taken from instances (which cannot go into an
            // instance), only a toast is shown.
            if (LigneSortieViewModel?.ProjectedEntities?.Count is not > 0 || _prelevements.Count > 0)
            {
                LigneSortieViewModel?.MultiLevelSearchViewModel?.ShowToast(
                    "Signature refusée par CHIFA (" + message
                    + ") — aucune vente enregistrée. Corrigez la facture dans CHIFA puis signez de nouveau.",
                    12);
                return;
            }

            // On laisse le SDK fermer sa fenêtre avant d'ouvrir le dialogue.
            await SignatureFactureChifa.AttendreFermetureAsync(TimeSpan.FromMinutes(2));

            var accepte = await ConfirmerAuPharmacienAsync(
                $"CHIFA a refusé la signature de la facture :{Environment.NewLine}« {message} »{Environment.NewLine}{Environment.NewLine}" +
                $"Aucune vente n'a été enregistrée.{Environment.NewLine}" +
                $"Mettre la vente en cours en INSTANCE, pour la signer plus tard ?{Environment.NewLine}{Environment.NewLine}" +
                $"(Non : corrigez la facture dans CHIFA puis signez de nouveau.)"
            );
            if (!accepte)
                return;

            try
            {
                var motif = $"Signature CHIFA refusée le {DateTime.Now:dd/MM/yyyy HH:mm} : {message}";

                if (InstanceEnCours == null)
                {
                    NewInstanceAction();
                    // Checked again in case NewInstanceAction refused.
                    if (InstanceEnCours == null) return;
                }

                // The refusal reason is added on a new line after any existing reason.
                InstanceEnCours.MotifsInstance = string.IsNullOrWhiteSpace(InstanceEnCours.MotifsInstance)
                    ? motif
                    : InstanceEnCours.MotifsInstance.TrimEnd() + Environment.NewLine + motif;

                await SaveInstanceActionAsync();
            }
            catch (Exception exc)
            {
                _dialogService.ShowError($"La vente n'a pas pu être mise en instance : {exc.Message}", "Signature CHIFA refusée");
            }
        }

        /// <summary>
        /// Event handlers must be async void. The wrapper keeps exceptions from reaching the
        /// application.
        /// </summary>
        private async void OnNouvelleFactureChifaHandler(object? s, EventArgs e)
        {
            await SansFermerLApplicationAsync(() => OnNouvelleFactureChifaHandlerAsync(s, e), "l'ouverture de la facture CHIFA");
        }

        private async void OnVenteChifaOuverteHandler(object? s, EventArgs e)
        {
            await SansFermerLApplicationAsync(() => OnVenteChifaOuverteHandlerAsync(s, e), "l'ouverture de la vente CHIFA");
        }

        /// <summary>
        /// Runs when a CHIFA sale opens. It checks the licence, gets the CHIFA context, prepares
        /// the care-date overlay and shows the right banners. If an invoice already exists, it runs
        /// the new-invoice steps.
        /// </summary>
        private async Task OnVenteChifaOuverteHandlerAsync(object? s, EventArgs e)
        {
            if (!PorteLicence.Autoriser("Vente CHIFA"))
                return;

            if (_chifaContext == null)
                _chifaContext = GarreDex.Core.ChifaContext.GetChifaContext();

            DateSoinAlerteOverlay.Prewarm();

            _venteChifaOuverte = true;
            MettreAJourVisibiliteCarte();
            // The panel is loaded here only when it is visible and still empty.
            if (IsFacturesChifaVisible && FacturesChifa.Factures.Count == 0)
                FacturesChifa.RafraichirAsync(true);

            // La facture a pu être amorcée avant l'ouverture de la vente.
            if (!string.IsNullOrEmpty(_chifaContext.NumeroFacture))
                await OnNouvelleFactureChifaHandlerAsync(s, e);
        }

        /// <summary>
        /// Rattache le bénéficiaire CHIFA à l'officine et lui applique les données nouvelles.
        /// </summary>
        private async Task<ClientSet?> RattacherBeneficiaireAsync(string? nss, string? rang, string? centrePayeur, string? nom, string? prenom, string? dateNaissance, DateTime finDroits, decimal tp)
        {
            if (string.IsNullOrWhiteSpace(rang) || (string.IsNullOrWhiteSpace(nom) && string.IsNullOrWhiteSpace(prenom)))
                return null;

            // Records are matched on both NSS and rank, so each beneficiary of one card has its
            // own record.
            ClientSet? client = await _clientsRepository.GetFirstOrDefaultAsync(c => c.NSS == nss && c.Rang == rang);
            if (client != null && client.Id > 0)
            {
                Entity.ClientSetId = client.Id;

                // Données fraîches CHIFA → dossier officine
                bool modifie = false;
                // The payer centre is updated only when CHIFA sent one that differs. The rights
                // end date is updated only when it is set; the rate is always compared.
                if (!string.IsNullOrEmpty(centrePayeur) && client.CentrePayeur != centrePayeur)
                {
                    client.CentrePayeur = centrePayeur;
                    modifie = true;
                }
                if (finDroits != default && client.FinDroits != finDroits)
                {
                    client.FinDroits = finDroits;
                    modifie = true;
                }
                if (client.TP != tp)
                {
                    client.TP = tp;
                    modifie = true;
                }

                // The update runs off the UI thread, and only when something changed.
                if (modifie)
                    await Task.Run(async () => await _clientsRepository.UpdateAsync(client));
            }
            else
            {
                // Nouveau bénéficiaire → création de la fiche officine
                client = await _clientsRepository.AddAsync(new ClientSet
                {
                    NSS = nss,
                    Rang = rang,
                    CentrePayeur = centrePayeur,
                    Nom = nom,
                    Prenom = prenom,
                    DateNaissance = dateNaissance,
                    FinDroits = finDroits == default ? null : finDroits,
                    TP = tp,
                    DateCreation = DateTime.Now
                });
                Entity.ClientSetId = client.Id;
            }

            return client;
        }

        /// <summary>
        /// Handles a new CHIFA invoice. It checks the licence, reads the beneficiary from the
        /// context, asks for the seller if needed, starts a new sale, attaches the beneficiary,
        /// warns about the credit limit, then stamps the invoice number and rate.
        /// </summary>
        private async Task OnNouvelleFactureChifaHandlerAsync(object? s, EventArgs e)
        {
            if (!PorteLicence.Autoriser("Facturation CHIFA"))
                return;

            if (_chifaContext == null) 
                _chifaContext = GarreDex.Core.ChifaContext.GetChifaContext();

            // Assuré / bénéficiaire
            var numeroFacture = _chifaContext.NumeroFacture;
            var tp = _chifaContext.TauxBenef;
            var numeroAssurance = _chifaContext.NumeroAssurance;
            var rang = _chifaContext.GetRangBeneficiaire();
            var centrePayeur = _chifaContext.CPAssure;
            var nomBenef = _chifaContext.GetNomBeneficiaire();
            var prenomBenef = _chifaContext.GetPrenomBeneficiaire();
            var dateNaissance = _chifaContext.DateNaissBenefText;
            var finDroits = _chifaContext.FinDroitsBenef;
            var montantAssure = _chifaContext.MtAssure;

            ClientSet? currentClient = null;

            bool hasBenef = !string.IsNullOrWhiteSpace(rang)
                            && (!string.IsNullOrWhiteSpace(nomBenef) || !string.IsNullOrWhiteSpace(prenomBenef));

            // Facture déjà signée sans bénéficiaire identifié : rien à reprendre.
            if (IsFactureSignee && !hasBenef)
                return;

            var infos = new ChifaPinVendeurInfos
            {
                NumeroFacture = numeroFacture,
                NumeroAssure = numeroAssurance,
                Rang = rang,
                BeneficiaireNom = nomBenef,
                BeneficiairePrenom = prenomBenef,
                DateNaissance = dateNaissance,
                CentrePayeur = centrePayeur,
                Taux = tp,
                FinDroits = finDroits == default ? null : finDroits,
                DateSoin = DateSoinAlerteOverlay.LireDateSoin(),
                MontantAssure = montantAssure,
                CarteAssure = CarteAssureNom,
                CarteRegime = CarteRegime
            };
            // Asked before the new sale is created; DemanderIdentiteVendeurChifa prompts only in
            // multi-user mode.
            DemanderIdentiteVendeurChifa(infos);

            // The new sale exists before the beneficiary is attached, so the client id lands on
            // it.
            NouveauCommand.Execute();

            currentClient = await RattacherBeneficiaireAsync(numeroAssurance, rang, centrePayeur, nomBenef, prenomBenef, dateNaissance, finDroits, tp);
            CurrentChifaClient = currentClient;

            // The toast only warns; the insured share must be paid rather than left on credit.
            if (currentClient != null && SeuilCreditClient.SeuilAtteint(currentClient.SeuilCredit, currentClient.Solde))
            {
                LigneSortieViewModel?.MultiLevelSearchViewModel?.ShowToast(
                    $"Crédit bloqué : {currentClient.Nom} {currentClient.Prenom} doit {currentClient.Solde:N2} DA " +
                    $"(seuil {currentClient.SeuilCredit:N2} DA). La part assuré devra être payée.",
                    12);
            }

            RafraichirHistoriqueConsommation();

            Entity.NumeroFacture = numeroFacture;
            Entity.Taux = tp;

            // The insured amount from CHIFA fills the total only while the grid is empty; scanned
            // lines take over afterwards.
            if (LigneSortieViewModel.ProjectedEntities.Count == 0 && montantAssure > 0m)
                Entity.TotalTrAssure = montantAssure;
        }

        /// <summary>
        /// En mode multi-utilisateur, demande une seule fois par facture l'identité
        /// du vendeur ; si la demande est déjà ouverte, ses informations sont actualisées.
        /// </summary>
        private void DemanderIdentiteVendeurChifa(ChifaPinVendeurInfos infos)
        {
            var numeroFacture = infos?.NumeroFacture;
            var cle = VendeurFactureChifa.Cle(numeroFacture);
            // A number that yields no key means no prompt.
            if (cle == null)
                return;

            if (cle == _numeroFacturePinDemande)
            {
                ChifaPinVendeurView.Actualiser(infos);
                return;
            }

            try
            {
                var settings = ContainerLocator.Container?.Resolve<IApplicationSettings>();
                if (settings == null || !settings.IsMultiUserMode)
                    return;

                // Any prompt still open for an earlier invoice is closed first.
                ChifaPinVendeurView.Fermer();
                if (ChifaPinVendeurView.Demander(infos, employeId => _vendeursFactures.Retenir(numeroFacture, employeId)))
                    _numeroFacturePinDemande = cle;
            }
            catch { }
        }
    }
}
