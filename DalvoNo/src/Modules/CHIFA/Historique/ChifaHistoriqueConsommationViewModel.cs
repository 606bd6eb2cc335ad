using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Mvvm;
using DalvoNo.Core.Base;
using DalvoNo.Infrastructure.Text;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.CHIFA.Models;
using System.Threading;

namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Onglet « Historique de consommations » : le bilan de ce que l'assuré a déjà pris dans
/// CETTE officine, complété par la puce de la carte (autres pharmacies) et par
/// l'historique national CNAS.
/// </summary>
public class ChifaHistoriqueConsommationViewModel : BindableBase
{
    private readonly HistoriqueConsommationRepository _repository;
    private readonly DalvoNo.Modules.CHIFA.Services.ChifaHistoriqueCnasService? _serviceCnas;

    /// <summary>
    /// Le MÊME libellé peut désigner plusieurs produits : la recherche examine donc
    /// chaque ligne, pas seulement le premier produit d'une vente. Deux vues sont prêtes :
    /// — par facture : les ventes dont au moins une ligne correspond, avec toutes leurs
    /// lignes ;
    /// — par produit : les lignes qui correspondent, cumulées par médicament, avec la
    /// date de la toute dernière délivrance.
    /// </summary>
    private string recherche;
    private bool puceDisponible;
    private bool lecturePuceEnCours;

    private bool cnasDisponible;
    private bool lectureCnasEnCours;
    private string noteCnas;

    private HistoriqueVenteEntry venteSelectionnee;

    private bool modeParProduit;
    private bool isLoading;

    private const string MessageRepos = "Insérez une carte CHIFA ou choisissez un bénéficiaire : l'historique de consommation s'affichera ici.";

    public const string Portee = "Factures de cette officine uniquement";

    private string sujet;
    private string noteCarte;

    /// <summary>
    /// Jeton de l'affichage en cours : chaque chargement en crée un NOUVEAU, que les
    /// opérations asynchrones capturent localement — une opération dont le jeton n'est
    /// plus le courant ne touche plus à l'affichage.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>Clé de l'affichage (« nss/rang ») — revalidée par les opérations
    /// asynchrones au retour de chaque attente.</summary>
    private string _cleCourante;

    /// <summary>Collections SOURCES : la recherche ne les modifie jamais, la liste
    /// montrée en est une projection calculée.</summary>
    private List<HistoriqueVenteEntry> _toutesVentes = new();
    private List<HistoriqueProduitEntry> _tousProduits = new();

    private ObservableCollection<HistoriqueVenteEntry> ventes = new();
    private ObservableCollection<HistoriqueProduitEntry> produits = new();

    /// <summary>Volet latéral : traitements chroniques de l'assuré.</summary>
    private ObservableCollection<TraitementChroniqueEntry> traitementChronique = new();

    /// <summary>Volet latéral : délivrances de bandelettes de glycémie.</summary>
    private ObservableCollection<BandeletteEntry> bandelettes = new();

    private string message = MessageRepos;

    public ChifaHistoriqueConsommationViewModel(
        HistoriqueConsommationRepository repository,
        DalvoNo.Modules.CHIFA.Services.ChifaHistoriqueCnasService? serviceCnas = null)
    {
        _repository = repository;
        _serviceCnas = serviceCnas;

        VueParVenteCommand = new AppCommand(() => ModeParProduit = false)
        {
            Caption = "Par facture", ToolTip = "Grouper les médicaments par facture CHIFA"
        };
        VueParProduitCommand = new AppCommand(() => ModeParProduit = true)
        {
            Caption = "Par produit", ToolTip = "Cumuler les quantités par médicament et dater la dernière délivrance"
        };

        LireHistoriquePuceCommand = new AppCommand(LireHistoriquePuce)
        {
            Caption = "Autres pharmacies (puce)",
            ToolTip = "Lire sur la puce de la carte V2 les délivrances faites dans les autres pharmacies (quelques secondes, carte immobilisée pendant la lecture)"
        };

        LireHistoriqueCnasCommand = new AppCommand(LireHistoriqueCnas)
        {
            Caption = "Réessayer (CNAS)",
            ToolTip = "Réinterroger la CNAS pour les délivrances que cette officine n'a pas faites (la CNAS ne nomme pas la pharmacie qui a servi)"
        };

        EffacerRechercheCommand = new AppCommand(() => Recherche = null)
        {
            Caption = "Effacer",
            ToolTip = "Effacer la recherche et revoir tout l'historique"
        };
    }

    /// <summary>
    /// Correspond au libellé, à la DCI et au code CNAS — matching par jetons
    /// normalisés (sans accents, sans casse) : « efferalgan 500 » correspond bien au
    /// produit « EFFERALGAN 500 MG VIT C ». Filtre côté mémoire : on ne requête pas la
    /// base à chaque frappe.
    /// </summary>
    public string Recherche
    {
        get => recherche;
        set
        {
            // Setting the same text again does nothing; only a real change re-filters, in memory
            // from the source lists.
            if (!SetProperty(ref recherche, value))
                return;

            RaisePropertyChanged(nameof(HasRecherche));
            AppliquerRecherche();
        }
    }

    public bool HasRecherche => !string.IsNullOrWhiteSpace(recherche);

    public AppCommand EffacerRechercheCommand { get; }

    // ── Autres officines : la puce de la carte V2 ────────────────────────────
    //
    // La base CHIFA ne voit que les délivrances de CETTE officine : l'historique est
    // donc par construction incomplet. La puce, elle, couvre tout le réseau.

    public AppCommand LireHistoriquePuceCommand { get; }

    /// <summary>La puce de la carte insérée peut encore être lue : le bouton a du sens.</summary>
    public bool PuceDisponible
    {
        get => puceDisponible;
        private set { if (SetProperty(ref puceDisponible, value)) RaisePropertyChanged(nameof(BoutonPuceVisible)); }
    }

    /// <summary>La lecture de la puce est en cours :
    /// le bouton est remplacé par un texte de progression.</summary>
    public bool LecturePuceEnCours
    {
        get => lecturePuceEnCours;
        private set { if (SetProperty(ref lecturePuceEnCours, value)) RaisePropertyChanged(nameof(BoutonPuceVisible)); }
    }

    public bool BoutonPuceVisible => PuceDisponible && !LecturePuceEnCours;

    /// <summary>
    /// Lecture À LA DEMANDE : l'agent de lecture de carte est prié de relire la puce ;
    /// le résultat revient par la carte partagée (CarteChifaState).
    /// </summary>
    private async void LireHistoriquePuce()
    {
        if (LecturePuceEnCours) return;

        LecturePuceEnCours = true;
        NoteCarte = null;

        if (!await ChifaListenerService.DemanderHistoriquePuceAsync())
        {
            SignalerEchecPuce("Agent de lecture de carte injoignable.");
        }
    }

    public void SignalerEchecPuce(string message)
    {
        LecturePuceEnCours = false;
        NoteCarte = message;
    }

    // ── Historique national CNAS ─────────────────────────────────────────────
    //
    // La CNAS ne nomme PAS la pharmacie qui a servi : ce que cette officine n'a pas
    // facturé est présenté comme un passage ailleurs. L'interrogation part au
    // chargement ; en cas d'échec, le bouton « Réessayer (CNAS) » redonne la main.

    public DalvoNo.Core.Base.AppCommand LireHistoriqueCnasCommand { get; }

    private string? _nssCourant;
    private string? _rangCourant;
    private string? _cleCnasLue;

    /// <summary>Le bouton « Réessayer (CNAS) » n'apparaît qu'après un échec de
    /// l'interrogation.</summary>
    public bool CnasDisponible
    {
        get => cnasDisponible;
        private set { if (SetProperty(ref cnasDisponible, value)) RaisePropertyChanged(nameof(BoutonCnasVisible)); }
    }

    public bool LectureCnasEnCours
    {
        get => lectureCnasEnCours;
        private set { if (SetProperty(ref lectureCnasEnCours, value)) RaisePropertyChanged(nameof(BoutonCnasVisible)); }
    }

    public bool BoutonCnasVisible => CnasDisponible && !LectureCnasEnCours;

    public string NoteCnas
    {
        get => noteCnas;
        private set { if (SetProperty(ref noteCnas, value)) RaisePropertyChanged(nameof(HasNoteCnas)); }
    }

    public bool HasNoteCnas => !string.IsNullOrEmpty(NoteCnas);

    /// <summary>
    /// Règle d'interrogation CNAS — pure, testable. Il faut un service configuré, un NSS,
    /// un rang et une clé d'affichage pas encore interrogée.
    /// </summary>
    internal static bool DoitInterrogerCnas(string nss, string rang, string cle,
        string? cleDejaInterrogee, bool serviceConfigure)
        => serviceConfigure
           && !string.IsNullOrWhiteSpace(nss)
           && !string.IsNullOrWhiteSpace(rang)
           && !string.IsNullOrWhiteSpace(cle)
           && cle != cleDejaInterrogee;

    private async void LireHistoriqueCnas()
    {
        // The source and key are read once: a reset between the click and the await leaves
        // _cleCourante null and nothing is queried.
        var cts = _cts;
        // A source whose 20-second timeout has already elapsed is replaced by a fresh one.
        if (cts != null && _cleCourante != null && cts.IsCancellationRequested)
        {
            cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _cts = cts;
        }
        if (cts != null && _cleCourante != null)
            await InterrogerCnasAsync(_cleCourante, _nssCourant!, _rangCourant!, cts);
    }

    /// <summary>
    /// Interrogation CNAS liée À LA CLÉ de l'affichage : le jeton est CAPTURÉ à l'entrée,
    /// et une réponse arrivée après un changement d'assuré est ignorée.
    /// </summary>
    private async Task InterrogerCnasAsync(string cle, string nss, string rang, CancellationTokenSource cts)
    {
        if (_serviceCnas == null || LectureCnasEnCours)
            return;
        if (string.IsNullOrWhiteSpace(nss) || string.IsNullOrWhiteSpace(rang))
            return;
        // A key that is no longer the current one belongs to a display already replaced; querying
        // for it would only produce a result that gets thrown away.
        if (cle == null || cle != _cleCourante) return;

        // The key is marked as queried before the await, so an automatic load for the same key
        // does not start a second query while this one is in flight; every failure path clears it
        // again so the retry button can query once more.
        _cleCnasLue = cle;
        CnasDisponible = false;
        LectureCnasEnCours = true;
        NoteCnas = null;

        try
        {
            var res = await _serviceCnas.GetHistoriqueAsync(nss, rang, cts.Token);

            // The key is rechecked after the await: if the patient changed while the CNAS
            // answered, nothing is shown and _cleCnasLue is left as it is for the new display.
            if (cle != _cleCourante)
                return;

            if (!res.Success)
            {
                // Jamais silencieux : on dit POURQUOI la CNAS n'a rien donné, et
                // on repropose l'interrogation.
                NoteCnas = $"Historique national CNAS indisponible — {res.Message}";
                _cleCnasLue = null;
                CnasDisponible = true;
                return;
            }

            await FusionnerHistoriqueCnasAsync(res, nss, rang, cts.Token);
        }
        catch (OperationCanceledException)
        {
            if (cle != _cleCourante) return;
            // Timeout 20 s atteint (le backend CNAS n'a pas répondu à temps) :
            // jamais silencieux, le bouton est rendu et l'utilisateur décide.
            NoteCnas = "La CNAS ne répond pas — historique national indisponible.";
            _cleCnasLue = null;
            CnasDisponible = true;
        }
        catch
        {
            if (cle != _cleCourante) return;
            NoteCnas = "Historique national CNAS indisponible.";
            _cleCnasLue = null;
            CnasDisponible = true;
        }
        finally
        {
            // Only the current display's flag is lowered; a stale query must not switch off the
            // progress state of a query started for the new patient.
            if (cle == _cleCourante)
                LectureCnasEnCours = false;
        }
    }

    /// <summary>
    /// Rapprochement et composition : les délivrances CNAS déjà connues de cette
    /// officine sont écartées, les autres sont ajoutées comme passages ailleurs.
    /// Sans rapprochement possible, rien n'est ajouté.
    /// </summary>
    private async Task FusionnerHistoriqueCnasAsync(
        DalvoNo.Modules.CHIFA.Services.HistoriqueCnasResult res,
        string nss, string rang, System.Threading.CancellationToken ct)
    {
        int total = res.Lignes.Count;

        if (total == 0)
        {
            NoteCnas = "CNAS interrogée : aucune consommation enregistrée pour ce bénéficiaire.";
            return;
        }

        // Rapprochement : les empreintes des délivrances de CETTE officine.
        var empreintes = await System.Threading.Tasks.Task.Run(
            () => _repository.GetEmpreintesDelivrancesAsync(nss, rang, ct), ct);

        // null = base CHIFA injoignable : le rapprochement est impossible, rien
        // n'est ajouté.
        if (empreintes == null)
        {
            NoteCnas =
                $"CNAS interrogée : {total} délivrance(s) nationale(s), mais le rapprochement " +
                "avec les factures de l'officine est impossible (base CHIFA injoignable) — " +
                "rien n'est ajouté, pour ne pas afficher nos propres ventes en double.";
            return;
        }

        var specialites = await System.Threading.Tasks.Task.Run(
            () => _repository.GetSpecialitesAsync(ct), ct);

        var fiches = await System.Threading.Tasks.Task.Run(
            () => _repository.GetFichesMedicamentsAsync(
                res.Lignes.Select(l => l.NumEnr), ct), ct);

        // The three repository reads above take the token, but a cancellation they absorb is still
        // caught here, before the merge changes anything.
        if (ct.IsCancellationRequested) return;

        var vuDeCnas = HistoriqueCnasConvertisseur.Convertir(
            res.Lignes, empreintes, specialites, fiches);

        // Counts lines, not visits: for example 5 unknown deliveries grouped into 2 visits give
        // inconnues = 5 and vuDeCnas.Count = 2.
        int inconnues = vuDeCnas.Sum(v => v.NbLignes);

        NoteCnas = inconnues == 0
            ? $"CNAS interrogée : les {total} délivrance(s) de l'historique national sont toutes " +
              "connues de cette officine — aucun passage ailleurs."
            : $"CNAS interrogée : {inconnues} délivrance(s) sur {total} sont INCONNUES de cette " +
              $"officine, en {vuDeCnas.Count} passage(s). La CNAS ne nomme pas la pharmacie qui a servi.";

        if (vuDeCnas.Count == 0)
            return;

        // Fusion TEMPORELLE : les passages ailleurs se glissent entre les ventes
        // locales à leur place.
        _toutesVentes = _toutesVentes
            .Concat(vuDeCnas)
            .OrderByDescending(v => v.Date)
            .ToList();

        ConstruireVueParProduit();
        AppliquerRecherche();
    }

    public ObservableCollection<HistoriqueVenteEntry> Ventes
    {
        get => ventes;
        private set => SetProperty(ref ventes, value);
    }

    public ObservableCollection<HistoriqueProduitEntry> Produits
    {
        get => produits;
        private set => SetProperty(ref produits, value);
    }

    /// <summary>Volet latéral des traitements chroniques.
    /// Même motif que <see cref="Bandelettes"/> pour la visibilité du bloc.</summary>
    public ObservableCollection<TraitementChroniqueEntry> TraitementChronique
    {
        get => traitementChronique;
        private set
        {
            if (!SetProperty(ref traitementChronique, value)) return;
            RaisePropertyChanged(nameof(HasChronique));
            RaisePropertyChanged(nameof(HasVoletLateral));
        }
    }

    public bool HasChronique => TraitementChronique.Count > 0;

    /// <summary>Bandelettes de glycémie délivrées — visible seulement s'il y en a.</summary>
    public ObservableCollection<BandeletteEntry> Bandelettes
    {
        get => bandelettes;
        private set
        {
            if (!SetProperty(ref bandelettes, value)) return;
            RaisePropertyChanged(nameof(HasBandelettes));
            RaisePropertyChanged(nameof(HasVoletLateral));
        }
    }

    public bool HasBandelettes => Bandelettes.Count > 0;

    /// <summary>Le volet latéral n'apparaît que s'il y a des traitements chroniques
    /// ou des bandelettes à montrer.</summary>
    public bool HasVoletLateral => HasChronique || HasBandelettes;

    /// <summary>
    /// Facture sélectionnée dans la grille.
    /// </summary>
    public HistoriqueVenteEntry VenteSelectionnee
    {
        get => venteSelectionnee;
        set => SetProperty(ref venteSelectionnee, value);
    }

    public AppCommand VueParVenteCommand { get; }
    public AppCommand VueParProduitCommand { get; }

    /// <summary>
    /// Vue du tableau — les onglets « Par facture » / « Par produit ».
    /// </summary>
    public bool ModeParProduit
    {
        get => modeParProduit;
        set
        {
            if (SetProperty(ref modeParProduit, value))
                RaisePropertyChanged(nameof(ModeParVente));
        }
    }

    public bool ModeParVente => !modeParProduit;

    public bool IsLoading
    {
        get => isLoading;
        set => SetProperty(ref isLoading, value);
    }

    public string Message
    {
        get => message;
        set { if (SetProperty(ref message, value)) RaisePropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public string Sujet
    {
        get => sujet;
        set { if (SetProperty(ref sujet, value)) RaisePropertyChanged(nameof(HasSujet)); }
    }

    public bool HasSujet => !string.IsNullOrEmpty(Sujet);

    /// <summary>Nombre de factures distinctes dans ce que l'on voit.</summary>
    public int NbVentes => Ventes.Count;

    public int NbLignes => Ventes.Sum(v => v.NbLignes);

    /// <summary>
    /// Seules les ventes dont les montants sont connus alimentent les totaux de
    /// consommation ; les ventes sans montant restent comptées dans NbVentes et NbLignes.
    /// </summary>
    private IEnumerable<HistoriqueVenteEntry> VentesChiffrees => Ventes.Where(v => v.MontantsConnus);

    /// <summary>
    /// Sales whose amounts are unknown are left out of these sums so they do not count as zero.
    /// </summary>
    public decimal TotalConsomme => VentesChiffrees.Sum(v => v.TotalSortie);
    public decimal TotalPartClient => VentesChiffrees.Sum(v => v.PartClient);
    public decimal TotalPartCnas => VentesChiffrees.Sum(v => v.PartCnas);

    /// <summary>Délivrances d'AUTRES pharmacies : info, jamais modifiables/imprimables dans cette fiche.</summary>
    public int NbAutresOfficines => Ventes.Count(v => v.EstAutreOfficine);

    public bool HasAutresOfficines => NbAutresOfficines > 0;

    /// <summary>Constat de la lecture de la puce — jamais silencieux.</summary>
    public string NoteCarte
    {
        get => noteCarte;
        private set { if (SetProperty(ref noteCarte, value)) RaisePropertyChanged(nameof(HasNoteCarte)); }
    }

    public bool HasNoteCarte => !string.IsNullOrEmpty(NoteCarte);

    public string Periode
    {
        get
        {
            if (Ventes.Count == 0)
                return null;

            var premiere = Ventes.Min(v => v.Date);
            var derniere = Ventes.Max(v => v.Date);

            // A single-day history shows one date rather than a range from a day to the same day.
            return premiere.Date == derniere.Date
                ? $"{premiere:dd/MM/yyyy}"
                : $"{premiere:dd/MM/yyyy} → {derniere:dd/MM/yyyy}";
        }
    }

    /// <summary>La carte de synthèse et le récapitulatif n'ont rien à dire tant qu'il n'y a rien à dire.</summary>
    public bool HasSynthese => Ventes.Count > 0;

    /// <summary>
    /// Remet le panneau à neutre : au retrait de la carte, on ne doit pas laisser
    /// affichés — et figés — les onglets de l'ancien assuré.
    /// </summary>
    public void Reinitialiser()
    {
        // Annulation EXPLICITE : une requête en vol ne doit pas tourner dans le vide
        // jusqu'au timeout.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _cleCourante = null;
        VenteSelectionnee = null;
        _toutesVentes = new List<HistoriqueVenteEntry>();
        _tousProduits = new List<HistoriqueProduitEntry>();

        NoteCarte = null;
        PuceDisponible = false;
        LecturePuceEnCours = false;

        // CNAS : l'historique national est propre à un bénéficiaire, jamais
        // conservé d'un assuré à l'autre.
        NoteCnas = null;
        CnasDisponible = false;
        LectureCnasEnCours = false;
        _cleCnasLue = null;
        _nssCourant = null;
        _rangCourant = null;

        // The field is written directly so the Recherche setter does not re-filter lists that are
        // about to be emptied.
        recherche = null;
        RaisePropertyChanged(nameof(Recherche));
        RaisePropertyChanged(nameof(HasRecherche));

        Ventes = new ObservableCollection<HistoriqueVenteEntry>();
        Produits = new ObservableCollection<HistoriqueProduitEntry>();
        TraitementChronique = new ObservableCollection<TraitementChroniqueEntry>();
        Bandelettes = new ObservableCollection<BandeletteEntry>();
        Sujet = null;
        IsLoading = false;
        Message = MessageRepos;

        PublierSynthese();
    }

    /// <summary>
    /// Par numéro d'assuré seul, sans rang.
    /// </summary>
    public Task ChargerParNssAsync(string nss, string sujet, int clientId = 0)
        => ChargerAsync("nss:" + nss + SignatureCarte(nss), sujet, nss, rang: null, clientId);

    /// <summary>Par NSS + rang : l'historique d'un bénéficiaire précis.</summary>
    public Task ChargerParBeneficiaireAsync(string nss, string rang, string sujet, int clientId = 0)
        => ChargerAsync($"nss:{nss}/{rang}{SignatureCarte(nss)}", sujet, nss, rang, clientId);

    /// <summary>
    /// Signature de l'état de la carte insérée quand elle est celle de l'assuré : une
    /// nouvelle lecture de la puce change la clé et provoque un rechargement, tandis que
    /// les relectures d'un même état gardent la même clé.
    /// </summary>
    private static string SignatureCarte(string nss)
    {
        var c = DalvoNo.Modules.CHIFA.Services.CarteChifaState.Carte;
        // The signature is empty when no card is inserted or the card belongs to someone else, so
        // the key then depends only on the NSS and rank.
        return c != null && string.Equals(c.NSS?.Trim(), nss?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? $"|carte:{c.DelivrancesCarteLues}:{c.DelivrancesCarteV2}:" +
              $"{c.DelivrancesCarte?.Count() ?? 0}:{c.DelivrancesCarteComplete}"
            : string.Empty;
    }

    /// <summary>
    /// Base CHIFA injoignable : l'affichage est vidé et le message le dit — jamais un
    /// historique vide présenté comme réel.
    /// </summary>
    public void SignalerBaseIndisponible()
    {
        // Same cut-off as in Reinitialiser, but the patient subject and chip state are kept, and
        // the message says the database is unreachable instead of showing an empty history.
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _cleCourante = null;

        VenteSelectionnee = null;
        _toutesVentes = new List<HistoriqueVenteEntry>();
        _tousProduits = new List<HistoriqueProduitEntry>();

        Ventes = new ObservableCollection<HistoriqueVenteEntry>();
        Produits = new ObservableCollection<HistoriqueProduitEntry>();
        TraitementChronique = new ObservableCollection<TraitementChroniqueEntry>();
        Bandelettes = new ObservableCollection<BandeletteEntry>();
        IsLoading = false;

        NoteCnas = null;
        CnasDisponible = false;
        LectureCnasEnCours = false;

        Message = "Base CHIFA injoignable — historique de consommation indisponible.";
        PublierSynthese();
    }

    /// <summary>Charge l'historique local (40 factures au plus), y fusionne les
    /// délivrances lues sur la puce, puis lance sans attendre le volet latéral et,
    /// si la règle le permet, l'interrogation CNAS.</summary>
    async Task ChargerAsync(string cle, string? sujetAffiche, string nss, string? rang, int clientId)
    {
        // Sujet affiché d'abord : l'en-tête du panneau reprend la main dès que le sujet
        // est connu, même si la base CHIFA met du temps à répondre.
        if (!string.IsNullOrWhiteSpace(sujetAffiche))
            Sujet = sujetAffiche;

        // Même sujet déjà affiché → pas de re-requête.
        if (cle == _cleCourante)
            return;

        // Sujet changé : l'affichage précédent est annulé, le nouveau chargement reçoit
        // son propre jeton (timeout 20 s) créé AVANT tout await.
        if (cle != _cleCourante)
        {
            try { _cts?.Cancel(); } catch { }
            // The source is created before any await so that every later step can capture it; its
            // 20-second timeout also bounds the CNAS query and the side-panel reads that reuse it.
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _cleCourante = cle;
            _nssCourant = nss;
            _rangCourant = rang;
            NoteCnas = null;
            LectureCnasEnCours = false;
            CnasDisponible = false;
            IsLoading = true;
            Message = null;
        }
        var cts = _cts!;
        var ct = cts.Token;

        List<HistoriqueVenteEntry>? toutesVentes = null;
        string? erreurBase = null; // jamais silencieux

        try
        {
            toutesVentes = await System.Threading.Tasks.Task.Run(
                () => _repository.GetParNssAsync(nss, rang, 40, ct), ct);
        }
        catch (OperationCanceledException)
        {
            erreurBase = "La base CHIFA ne répond pas — historique indisponible.";
        }
        catch
        {
            erreurBase = "Base CHIFA injoignable — historique de consommation indisponible.";
        }

        // Ce chargement n'est plus l'affichage courant — la main a déjà été reprise.
        if (_cts != cts) return;

        IsLoading = false;

        if (erreurBase != null)
        {
            _cleCourante = null;
            Message = erreurBase;
            return;
        }

        // La puce complète l'historique local si l'assuré est celui de la carte insérée.
        toutesVentes = await FusionnerHistoriqueCarteAsync(toutesVentes!, nss, rang, ct);

        // The card merge awaits the repository, so the display may have changed hands again in
        // between; this second check keeps stale results out of _toutesVentes.
        if (_cts != cts) return;

        _toutesVentes = toutesVentes;
        ConstruireVueParProduit();
        AppliquerRecherche();

        // Volet latéral (traitements chroniques + bandelettes) : lancé sans attendre.
        _ = ChargerProfilAsync(clientId, nss, rang, _cts!);

        // Historique national CNAS : jamais de relance pour une clé déjà interrogée
        // (le bouton manuel reste la relance voulue).
        if (DoitInterrogerCnas(nss, rang, cle, _cleCnasLue, _serviceCnas?.EstConfigure ?? false))
            _ = InterrogerCnasAsync(cle, nss, rang, _cts!);
    }

    // Lecture des traitements chroniques + bandelettes du volet latéral — lancée sans attendre,
    // annulée par le même jeton que l'affichage.
    async Task ChargerProfilAsync(int clientId, string nss, string? rang, CancellationTokenSource cts)
    {
        List<BandeletteEntry>? bandelettes = null;
        List<TraitementChroniqueEntry> chronique;
        try
        {
            var carteSets = TraitementsDeLaCarte(nss, rang);
            chronique = await System.Threading.Tasks.Task.Run(
                () => _repository.GetTraitementChroniqueAsync(clientId, carteSets, nss, rang, cts.Token), cts.Token);
            bandelettes = await System.Threading.Tasks.Task.Run(
                () => _repository.GetBandelettesGlycemieAsync(nss, rang, cts.Token), cts.Token);
        }
        catch
        {
            // Le volet latéral de l'affichage courant est vidé : jamais celui d'un autre assuré.
            if (_cts == cts)
            {
                TraitementChronique = new ObservableCollection<TraitementChroniqueEntry>();
                Bandelettes = new ObservableCollection<BandeletteEntry>();
            }
            return;
        }

        // The captured source is compared by reference with the current one, so a profile read
        // started for a previous patient, or before a reset, never overwrites the side panel of
        // the one now shown.
        if (_cts != cts) return; // nouvelle carte ou retrait : on ne touche plus rien

        TraitementChronique = new ObservableCollection<TraitementChroniqueEntry>(chronique);
        Bandelettes = new ObservableCollection<BandeletteEntry>(bandelettes);
    }

    /// <summary>
    /// Ajoute à l'historique LOCAL les délivrances lues sur la puce de la carte insérée,
    /// si elle est celle de l'assuré affiché. La liste, déjà lue, est partagée par
    /// CarteChifaState : la carte n'est pas réinterrogée ici. Les délivrances déjà
    /// facturées par l'officine ne sont pas dupliquées ; en cas d'erreur, l'historique
    /// local est rendu tel quel.
    /// </summary>
    private async Task<List<HistoriqueVenteEntry>> FusionnerHistoriqueCarteAsync(
        List<HistoriqueVenteEntry> locales, string nss, string? rang, CancellationToken ct)
    {
        NoteCarte = null;
        PuceDisponible = false;

        try
        {
            var carte = CarteChifaState.Carte;
            var meme = carte != null
                       && string.Equals(carte.NSS?.Trim(), nss?.Trim(), StringComparison.OrdinalIgnoreCase);

            CarteChifaState.Journaliser(
                $"bouton puce : carte={carte != null} meme_nss={meme} " +
                $"deja_lue={carte?.DelivrancesCarteLues} v2={carte?.DelivrancesCarteV2}");

            if (!meme)
            {
                NoteCarte = carte == null
                    ? "Puce non lisible : DalvoNo n'a pas la carte — CHIFA la tient pendant la facture."
                    : "Puce non lisible : la carte en lecteur est celle d'un autre assuré.";
                return locales;
            }

            // The button is offered only while the chip has not yet been read for this card; after
            // a read its result arrives through CarteChifaState and triggers a reload through the
            // key.
            PuceDisponible = !carte.DelivrancesCarteLues;

            // Le bouton retombe TOUJOURS, même en cas d'échec, qu'on puisse recliquer.
            LecturePuceEnCours = false;

            if (!carte.DelivrancesCarteLues)
                return locales;

            if (!carte.DelivrancesCarteV2)
            {
                NoteCarte = "Carte V1 : le détail des délivrances des autres pharmacies n'est pas disponible.";
                return locales;
            }

            var delivrances = carte.DelivrancesCarte?.ToList() ?? new List<DelivranceCarte>();

            NoteCarte = delivrances.Count == 0
                ? "Carte V2 lue : aucune délivrance inscrite sur la puce."
                : $"Carte V2 lue : {delivrances.Count} délivrance(s) inscrite(s) sur la puce.";

            // Lecture interrompue : le constat le dit — une liste partielle est bien plus
            // trompeuse qu'une liste vide.
            if (!carte.DelivrancesCarteComplete)
                NoteCarte = "Lecture de la carte interrompue : historique des autres pharmacies partiel ("
                            + delivrances.Count + " délivrance(s) lue(s)).";

            if (delivrances.Count == 0)
                return locales;

            // Code PS de l'officine : distingue nos propres délivrances sur la puce.
            var codePs = await System.Threading.Tasks.Task.Run(
                () => _repository.GetCodePsOfficineAsync(ct), ct);

            // La puce ne porte pas de libellé lisible : la fiche médicament le fournit.
            var fiches = await System.Threading.Tasks.Task.Run(
                () => _repository.GetFichesMedicamentsAsync(
                    delivrances.Select(d => d.NumEnr), ct), ct);

            // Noms des individus de la carte, par rang.
            var noms = NomsParRang(carte);

            // The local invoice numbers are passed to the converter so deliveries this pharmacy
            // already billed are not added twice.
            var delivrees = locales
                .Select(l => l.NumeroFacture)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();

            var passages = HistoriqueCarteConvertisseur.Convertir(
                delivrances, rang, codePs, delivrees, noms, fiches);

            var nbAutres = passages.Count(e => e.EstAutreOfficine);
            // Appended to the note set above, whether that was the count message or the
            // partial-read message.
            NoteCarte += nbAutres == 0
                ? " Aucun passage dans une autre pharmacie pour ce bénéficiaire."
                : $" {nbAutres} passage(s) dans une autre pharmacie.";

            // Fusion TEMPORELLE : les délivrances de la puce se glissent entre les ventes
            // locales à leur place.
            return locales
                .Concat(passages)
                .OrderByDescending(v => v.Date)
                .ToList();
        }
        catch
        {
            return locales;
        }
    }

    /// <summary>
    /// Individus connus de la carte : titulaire + ayants droit — rang → nom et prénom.
    /// Un individu sans rang n'est pas retenu.
    /// </summary>
    private static Dictionary<string, string> NomsParRang(ClientFromChifa carte)
    {
        var noms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        void Ajouter(string rang, string nom, string prenom)
        {
            if (string.IsNullOrWhiteSpace(rang))
                return;

            var c = (nom + " " + prenom).Trim();
            if (c.Length > 0)
                noms[rang.Trim()] = c;
        }

        Ajouter(carte.Rang, carte.Nom, carte.Prenom);

        foreach (var a in carte.AyantsDroits ?? new System.Collections.Generic.List<ClientFromChifa>())
            Ajouter(a.Rang, a.Nom, a.Prenom);

        return noms;
    }

    /// <summary>
    /// Traitements (ClientTraitementSet) de la carte CHIFA insérée, déjà lus et partagés
    /// par CarteChifaState — uniquement si son NSS ET, quand il est fourni, son rang
    /// correspondent au sujet affiché. null = pas de carte pour cet assuré ou rien à dire.
    /// Jamais d'exception — c'est un enrichissement, pas une source.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyCollection<DalvoNo.Models.ClientTraitementSet>? TraitementsDeLaCarte(
        string nss, string? rang)
    {
        try
        {
            var carte = CarteChifaState.Carte;
            if (carte?.Traitements == null)
                return null;

            if (!string.Equals(carte.NSS?.Trim(), nss?.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;

            // Rang obligatoire quand il est fourni : sinon on prendrait les traitements
            // du titulaire pour un ayant droit.
            if (!string.IsNullOrWhiteSpace(rang) &&
                !string.Equals(carte.Rang?.Trim(), rang.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;

            return carte.Traitements.ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Vue par produit : une ligne par médicament, cumul des quantités, date de la dernière délivrance.</summary>
    private void ConstruireVueParProduit()
    {
        var produits = _toutesVentes
            .SelectMany(v => v.Lignes.Select(l => (Vente: v, Ligne: l)))
            .GroupBy(x => x.Ligne.CleProduit)
            .Select(g =>
            {
                // The latest delivery of the group gives both the last date and its duration, so
                // the two always come from the same line.
                var derniere = g.OrderByDescending(x => x.Vente.Date).First();

                return new HistoriqueProduitEntry
                {
                    Produit = g.First().Ligne.Produit,
                    CodeCnas = g.Select(x => x.Ligne.CodeCnas).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
                    Dci = g.Select(x => x.Ligne.Dci).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)),
                    QteTotale = g.Sum(x => x.Ligne.Qte),
                    NbDelivrances = g.Select(x => x.Vente.Cle).Distinct().Count(),
                    MontantTotal = g.Sum(x => x.Ligne.Total),
                    DernierePriseEnCharge = derniere.Vente.Date,
                    DureeDerniere = derniere.Ligne.Duree
                };
            })
            .OrderByDescending(p => p.NbDelivrances)
            .ThenByDescending(p => p.DernierePriseEnCharge)
            .ToList();

        _tousProduits = produits;
    }

    /// <summary>
    /// Applique la recherche aux SOURCES — jamais l'inverse. Chaque recherche repart
    /// des listes complètes. Une facture sélectionnée hors résultat laisse la sélection
    /// sur l'entrée du haut.
    /// </summary>
    private void AppliquerRecherche()
    {
        var jetons = Jetons(recherche);

        // Sales are kept whole when any one line matches, so the invoice view shows every line of
        // a matching sale.
        var ventesVues = jetons.Length == 0
            ? _toutesVentes
            : _toutesVentes.Where(v => v.Lignes.Any(l => Correspond(Botte(l), jetons))).ToList();

        var produitsVus = jetons.Length == 0
            ? _tousProduits
            : _tousProduits.Where(p => Correspond(Botte(p), jetons)).ToList();

        var vieilleVente = VenteSelectionnee;

        // Cleared before the collections are swapped, so the grid does not keep a reference to an
        // item from the old list; the selection is then restored if it is still shown, otherwise
        // set to the top entry, or null when the list is empty.
        VenteSelectionnee = null;
        Ventes = new ObservableCollection<HistoriqueVenteEntry>(ventesVues);
        Produits = new ObservableCollection<HistoriqueProduitEntry>(produitsVus);
        VenteSelectionnee = Ventes.Contains(vieilleVente) ? vieilleVente : Ventes.FirstOrDefault();

        // An empty source says there is no history at all; an empty filtered result quotes the
        // trimmed search text; otherwise no message is shown.
        Message = _toutesVentes.Count == 0
            ? "Aucune facture CHIFA pour cet assuré."
            : Ventes.Count == 0 && Produits.Count == 0
                ? $"Aucun médicament ne correspond à « {recherche?.Trim()} »."
                : null;

        PublierSynthese();
    }

    private static string Botte(HistoriqueLigneEntry l) => $"{l.Produit} {l.Dci} {l.CodeCnas}";
    private static string Botte(HistoriqueProduitEntry p) => $"{p.Produit} {p.Dci}";

    private static string[] Jetons(string saisie)
        => string.IsNullOrWhiteSpace(saisie)
            ? Array.Empty<string>()
            : Normaliser(saisie).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Chaque mot saisi doit apparaître (dans n'importe quel ordre, n'importe où).</summary>
    private static bool Correspond(string botte, string[] jetons)
    {
        var normalisee = Normaliser(botte);
        // Both sides go through the same accent stripping and upper-casing, so an ordinal
        // substring test is enough: "efferalgan 500" gives two tokens, both found in "EFFERALGAN
        // 500 MG VIT C".
        return jetons.All(j => normalisee.Contains(j, StringComparison.Ordinal));
    }

    private static string Normaliser(string texte)
        => string.IsNullOrEmpty(texte) ? string.Empty : TextNormalizer.StripDiacritics(texte).ToUpperInvariant();

    /// <summary>
    /// These values are computed from Ventes and do not raise their own change notifications, so
    /// every change to Ventes must end here.
    /// </summary>
    private void PublierSynthese()
    {
        RaisePropertyChanged(nameof(NbVentes));
        RaisePropertyChanged(nameof(NbAutresOfficines));
        RaisePropertyChanged(nameof(HasAutresOfficines));
        RaisePropertyChanged(nameof(NbLignes));
        RaisePropertyChanged(nameof(TotalConsomme));
        RaisePropertyChanged(nameof(TotalPartClient));
        RaisePropertyChanged(nameof(TotalPartCnas));
        RaisePropertyChanged(nameof(Periode));
        RaisePropertyChanged(nameof(HasSynthese));
    }
}
