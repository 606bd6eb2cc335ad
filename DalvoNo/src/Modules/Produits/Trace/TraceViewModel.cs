/*
 * Shows the stock history of one product or one lot. A target can be a lot id, a lot barcode, a
 * CNAS code or a product name, and it is first resolved to a product id. The product's whole
 * history is then loaded once through TraceStockRepository. On a worker thread it is composed,
 * summarised and checked, and the result is pushed to the bound properties, tiles and badges.
 * NaviguerAsync and RetourAsync keep a stack of earlier targets. ChargerAsync cancels any older
 * load through _chargement, so only the newest one applies its result. Period, filter and text
 * changes rerun Filtrer over the in-memory journal without a new query, and search text is
 * debounced by RechercherAsync with its own token source.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// L'historique d'un mouvement de stock, vu d'un seul tenant.
///
/// Point d'entrée au choix : un produit, un lot (son identifiant ou son code-barres), un code
/// CNAS ou un nom de produit. Le code-barres d'un lot résout sur le produit qui le porte.
/// </summary>
public class TraceViewModel : BindableBase, IDisposable
{
    // Tout l'historique est ramené en mémoire d'un coup : trier, filtrer la période et
    // borner les propositions se font alors sans aller chercher en base au moindre geste.
    private readonly TraceStockRepository _repository;

    /// <summary>
    /// Each ChargerAsync call replaces this with its own source. Its finally block compares against
    /// it, so only the newest load clears the busy flag and refreshes the commands.
    /// </summary>
    private CancellationTokenSource? _chargement;
    /// <summary>
    /// Same role for the search: each new search cancels the previous one, so an older, slower
    /// query can never fill Resultats after a newer one.
    /// </summary>
    private CancellationTokenSource? _recherche;
    /// <summary>
    /// The last loaded data set. It is reused when moving between lots of the same product or back
    /// to its product view, unless a reload is requested.
    /// </summary>
    private DonneesTrace? _donnees;
    /// <summary>
    /// The target now on screen, stored in normalised form (ids only, no codes or names). It starts
    /// at its default value, which the commands test through EstVide.
    /// </summary>
    private CibleTrace _courante;
    /// <summary>
    /// The targets shown before the current one, popped by RetourAsync. A target is pushed only
    /// when it differs from the next one.
    /// </summary>
    private readonly Stack<CibleTrace> _historique = new();
    /// <summary>
    /// The full composed journal of the current target. Filtrer always starts again from it, so
    /// filters never stack on an already filtered list.
    /// </summary>
    private List<MouvementTrace> _tousMouvements = new();
    private bool _enChargement;
    private string? _erreur;
    private ProduitTraceInfo? _produit;
    private LotResume? _lot;
    private LotSource? _lotSource;
    private SyntheseTrace? _synthese;

    /// <summary>
    /// All the formatting helpers below use this culture, so numbers, dates and percentages render
    /// French style whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Les coûts et marges ne s'affichent qu'avec le droit « Marges ».</summary>
    public bool VoitCouts { get; }

    public bool EnChargement { get => _enChargement; private set => SetProperty(ref _enChargement, value); }
    public string? Erreur
    {
        get => _erreur;
        // AErreur is derived from Erreur and has no backing field, so it must be raised here for
        // the view to follow.
        private set { SetProperty(ref _erreur, value); RaisePropertyChanged(nameof(AErreur)); }
    }
    public bool AErreur => !string.IsNullOrEmpty(Erreur);
    /// <summary>
    /// These three flags are computed from Produit and Lot and raise nothing by themselves.
    /// Appliquer raises them after both are set.
    /// </summary>
    public bool AUneCible => Produit is not null;
    public bool EstVueLot => Lot is not null;
    public bool EstVueProduit => Produit is not null && Lot is null;

    // Produit et lot résolus.
    public ProduitTraceInfo? Produit { get => _produit; private set => SetProperty(ref _produit, value); }
    public LotResume? Lot { get => _lot; private set => SetProperty(ref _lot, value); }
    public LotSource? LotSource { get => _lotSource; private set => SetProperty(ref _lotSource, value); }
    public SyntheseTrace? Synthese { get => _synthese; private set => SetProperty(ref _synthese, value); }
    /// <summary>
    /// Both collections are cleared and refilled in place by Appliquer, which then raises
    /// AAnomalies and ABlocages because those counts are read, not stored.
    /// </summary>
    public ObservableCollection<AnomalieTrace> Anomalies { get; } = [];
    public ObservableCollection<BlocageTrace> Blocages { get; } = [];
    public bool AAnomalies => Anomalies.Count > 0;
    public bool ABlocages => Blocages.Count > 0;

    /// <summary>
    /// The welcome title and subtitle stay until the first successful load. After that, Appliquer
    /// overwrites them with product or lot details.
    /// </summary>
    private string _titre = "Trace produit / lot";
    /// <summary>Le nom du produit sous l'entrée active, ou le texte d'accueil.</summary>
    public string Titre { get => _titre; private set => SetProperty(ref _titre, value); }

    private string _sousTitre = "Scannez un code-barres de lot ou tapez le nom d'un produit.";
    /// <summary>La ligne sous le titre : code-barres, n° et péremption du lot, ou le décompte des lots et mouvements.</summary>
    public string SousTitre { get => _sousTitre; private set => SetProperty(ref _sousTitre, value); }

    private string _controle = "";
    /// <summary>L'état du pointage : cohérence du stock, ou un nombre d'anomalies.</summary>
    public string Controle { get => _controle; private set => SetProperty(ref _controle, value); }

    /// <summary>
    /// Rebuilt from scratch on each load by ConstruireTuiles and ConstruirePastilles. The order of
    /// insertion is the display order.
    /// </summary>
    public ObservableCollection<Tuile> Tuiles { get; } = [];
    public ObservableCollection<Pastille> Pastilles { get; } = [];

    /// <summary>L'état du tiroir des indicateurs, basculé par <see cref="BasculerIndicateursCommand"/>.</summary>
    private bool _indicateursDeplies = true;
    public bool IndicateursDeplies
    {
        get => _indicateursDeplies;
        // IndicateursReplies is raised only when the value really changes, since SetProperty
        // returns false on an equal value.
        set { if (SetProperty(ref _indicateursDeplies, value)) RaisePropertyChanged(nameof(IndicateursReplies)); }
    }

    /// <summary>L'inverse de <see cref="IndicateursDeplies"/>.</summary>
    public bool IndicateursReplies => !IndicateursDeplies;

    /// <summary>
    /// Both lists are fixed in the constructor. Index 0 is the "everything" option, used as the
    /// fallback for a null value and by EffacerFiltresCommand.
    /// </summary>
    public IReadOnlyList<OptionPeriode> Periodes { get; }
    public IReadOnlyList<OptionFiltre> Filtres { get; }

    private OptionPeriode _periode;
    /// <summary>
    /// A null value falls back to the first period. The journal is refiltered only when the value
    /// actually changes.
    /// </summary>
    public OptionPeriode Periode { get => _periode; set { if (SetProperty(ref _periode, value ?? Periodes[0])) Filtrer(); } }

    private OptionFiltre _filtre;
    public OptionFiltre Filtre { get => _filtre; set { if (SetProperty(ref _filtre, value ?? Filtres[0])) Filtrer(); } }

    private string _filtreTexte = "";
    /// <summary>
    /// Null becomes an empty string, so Filtrer can trim it and an empty text matches every line.
    /// </summary>
    public string FiltreTexte { get => _filtreTexte; set { if (SetProperty(ref _filtreTexte, value ?? "")) Filtrer(); } }

    /// <summary>
    /// Each Filtrer pass assigns a new list instead of editing this one, so a single property
    /// change refreshes the whole grid.
    /// </summary>
    private IReadOnlyList<MouvementTrace> _mouvements = [];
    /// <summary>Le journal affiché, filtré, du plus récent au plus ancien.</summary>
    public IReadOnlyList<MouvementTrace> Mouvements { get => _mouvements; private set => SetProperty(ref _mouvements, value); }

    private string _resumeJournal = "";
    /// <summary>La ligne au-dessus du journal, qui dit quels mouvements y sont lus.</summary>
    public string ResumeJournal { get => _resumeJournal; private set => SetProperty(ref _resumeJournal, value); }

    private IReadOnlyList<MouvementTrace> _entrees = [];
    /// <summary>Les lignes du journal filtré qui ajoutent au stock.</summary>
    public IReadOnlyList<MouvementTrace> Entrees { get => _entrees; private set => SetProperty(ref _entrees, value); }

    private IReadOnlyList<MouvementTrace> _sorties = [];
    /// <summary>Les lignes du journal filtré qui retirent du stock.</summary>
    public IReadOnlyList<MouvementTrace> Sorties { get => _sorties; private set => SetProperty(ref _sorties, value); }

    private decimal _totalEntrees;
    /// <summary>Le total des mouvements positifs après filtrage (unités ajoutées au stock).</summary>
    public decimal TotalEntrees { get => _totalEntrees; private set => SetProperty(ref _totalEntrees, value); }

    private decimal _totalSorties;
    /// <summary>Le total des mouvements négatifs après filtrage (unités sorties du stock).</summary>
    public decimal TotalSorties { get => _totalSorties; private set => SetProperty(ref _totalSorties, value); }

    private string _resumeEntreesSorties = "";
    /// <summary>Résumé synthétique des entrées et sorties sur la période active.</summary>
    public string ResumeEntreesSorties { get => _resumeEntreesSorties; private set => SetProperty(ref _resumeEntreesSorties, value); }

    private int _ongletIndex;
    /// <summary>L'onglet affiché.</summary>
    public int OngletIndex
    {
        get => _ongletIndex;
        set
        {
            // Only an actual change reacts: index 5 folds the indicator drawer and any other index
            // unfolds it.
            if (SetProperty(ref _ongletIndex, value))
                // Le sixième onglet replie les indicateurs.
                IndicateursDeplies = value != 5;
        }
    }

    /// <summary>Les six premiers indicateurs, pour l'affichage resserré.</summary>
    public IEnumerable<Tuile> TuilesCompactes => Tuiles.Take(6);

    private string _rechercheTexte = "";
    /// <summary>Le texte tapé dans la recherche.</summary>
    public string RechercheTexte
    {
        get => _rechercheTexte;
        // Each change of text starts a delayed search whose task is discarded. RechercherAsync
        // catches its own exceptions, so nothing escapes unobserved.
        set { if (SetProperty(ref _rechercheTexte, value ?? "")) _ = RechercherAsync(immediat: false); }
    }

    private bool _rechercheOuverte;
    /// <summary>Le panneau de suggestions.</summary>
    public bool RechercheOuverte { get => _rechercheOuverte; set => SetProperty(ref _rechercheOuverte, value); }

    public ObservableCollection<ResultatRechercheTrace> Resultats { get; } = [];

    private string _rechercheMessage = "";
    /// <summary>Posé quand la recherche ne ramène rien ou échoue : le texte n'est pas laissé mort.</summary>
    public string RechercheMessage { get => _rechercheMessage; private set => SetProperty(ref _rechercheMessage, value); }

    public DelegateCommand BasculerIndicateursCommand { get; }
    public DelegateCommand RetourCommand { get; }
    public DelegateCommand ActualiserCommand { get; }
    public DelegateCommand VoirProduitCommand { get; }
    public DelegateCommand VoirSuccesseurCommand { get; }
    public DelegateCommand<object> OuvrirLotCommand { get; }
    public DelegateCommand<MouvementTrace> OuvrirPieceCommand { get; }
    public DelegateCommand<ResultatRechercheTrace> ChoisirResultatCommand { get; }
    public DelegateCommand RechercherCommand { get; }
    public DelegateCommand EffacerFiltresCommand { get; }

    /// <summary>
    /// Builds the fixed filter lists and the commands. No data is loaded until a target is given to
    /// NaviguerAsync.
    /// </summary>
    public TraceViewModel(TraceStockRepository repository)
    {
        _repository = repository;
        // The "Marges" right is read once here. Cost and margin tiles for this instance follow
        // that value for its whole life.
        VoitCouts = TotauxMasques.Visibles("Marges");

        // Jours is the width of the window in days counted back from today. Null means no lower
        // date bound.
        Periodes =
        [
            new OptionPeriode("Tout l'historique", null),
            new OptionPeriode("12 derniers mois", 365),
            new OptionPeriode("3 derniers mois", 90),
            new OptionPeriode("30 derniers jours", 30),
            new OptionPeriode("7 derniers jours", 7),
        ];
        _periode = Periodes[0];
        // "Entrées" and "Sorties" exclude transfers. A move between depots therefore appears only
        // under its own filter and never as a gain or a loss.
        Filtres =
        [
            new OptionFiltre("Tous les mouvements", _ => true),
            new OptionFiltre("Entrées", m => m.Qte > 0 && m.Famille != FamilleMouvement.Transfert),
            new OptionFiltre("Sorties", m => m.Qte < 0 && m.Famille != FamilleMouvement.Transfert),
            new OptionFiltre("Ventes", m => TraceStock.EstVente(m.Famille)),
            new OptionFiltre("Retours clients", m => m.Famille == FamilleMouvement.RetourClient),
            new OptionFiltre("Réceptions", m => TraceStock.EstEntreeExterne(m.Famille)),
            new OptionFiltre("Avoirs fournisseur", m => m.Famille == FamilleMouvement.Avoir),
            new OptionFiltre("Pertes (périmés, abîmés, faux stock)",
                m => TraceStock.EstPerte(m.Famille)),
            new OptionFiltre("Ajustements et inventaires",
                m => m.Famille is FamilleMouvement.AjustementEntree or FamilleMouvement.AjustementSortie
                    or FamilleMouvement.InventaireSortie or FamilleMouvement.Ajustement),
            new OptionFiltre("Échanges",
                m => m.Famille is FamilleMouvement.EchangeRecu or FamilleMouvement.EchangeEnvoye),
            new OptionFiltre("Transferts entre dépôts", m => m.Famille == FamilleMouvement.Transfert),
            new OptionFiltre("Instances CHIFA non réglées",
                m => m.Famille == FamilleMouvement.Instance),
        ];
        _filtre = Filtres[0];

        BasculerIndicateursCommand = new DelegateCommand(() =>
            IndicateursDeplies = !IndicateursDeplies);
        // Enabled only while the stack holds an earlier target. NaviguerAsync, RetourAsync and the
        // end of ChargerAsync raise CanExecuteChanged to keep it current.
        RetourCommand = new DelegateCommand(async () => await RetourAsync(), () => _historique.Count > 0);
        // Reloads the current target with recharger set to true, which bypasses the _donnees cache
        // and reads the base again.
        ActualiserCommand = new DelegateCommand(async () =>
            await ChargerAsync(_courante, recharger: true), () => !_courante.EstVide);
        // Asks for the product view of the product on screen, with no lot, even when a lot of it
        // is shown. With no product loaded the id is Guid.Empty.
        VoirProduitCommand = new DelegateCommand(async () =>
            await NaviguerAsync(new CibleTrace(0, Produit?.Id ?? Guid.Empty, null, true)));
        // Does nothing when the product has no successor id.
        VoirSuccesseurCommand = new DelegateCommand(async () =>
        {
            if (Produit?.Successeur is { } id)
                await NaviguerAsync(new CibleTrace(0, id, null, true));
        });
        OuvrirLotCommand = new DelegateCommand<object>(async o =>
        {
            // Un résumé de lot, une ligne du journal ou un identifiant brut : seul
            // l'identifiant du lot compte pour naviguer dans sa trace.
            int lotId = o switch
            {
                LotResume l => l.LotId,
                MouvementTrace m => m.LotId,
                int i => i,
                _ => 0,
            };
            // An unrecognised argument gives 0 and is ignored. The current product id goes along,
            // so ChargerAsync can skip the lookup of the lot's product.
            if (lotId > 0)
                await NaviguerAsync(new CibleTrace(lotId, Produit?.Id ?? Guid.Empty, null, false));
        });
        OuvrirPieceCommand = new DelegateCommand<MouvementTrace>(OuvrirPiece);

        ChoisirResultatCommand = new DelegateCommand<ResultatRechercheTrace>(async r =>
        {
            if (r is null) return;
            RechercheOuverte = false;
            // A suggestion with no lot id opens the product view. A suggestion carrying a lot id
            // opens that lot. The panel is closed before loading starts.
            await NaviguerAsync(new CibleTrace(r.LotId ?? 0, r.ProduitId, null, VueProduit: r.LotId is null));
        });
        // « Rechercher » lance la recherche sans attendre la fin de la frappe ; un résultat
        // unique s'ouvre alors directement.
        RechercherCommand = new DelegateCommand(async () => await RechercherAsync(immediat: true));
        // Each setter refilters only if its value changed, so this runs between zero and three
        // Filtrer passes.
        EffacerFiltresCommand = new DelegateCommand(() =>
        {
            FiltreTexte = "";
            Filtre = Filtres[0];
            Periode = Periodes[0];
        });
    }

    /// <summary>
    /// Ignores empty targets. The current target is pushed only if one is shown and it differs from
    /// the new one, so reopening the same lot does not stack a duplicate.
    /// </summary>
    public async Task NaviguerAsync(CibleTrace cible)
    {
        if (cible.EstVide) return;
        if (!_courante.EstVide && !EstMeme(_courante, cible))
            _historique.Push(_courante);
        RetourCommand.RaiseCanExecuteChanged();
        await ChargerAsync(cible, recharger: false);
    }

    /// <summary>
    /// Two product views match on product id and two lot views match on lot id. A product view and
    /// a lot view never match, even for the same product, so switching between them is kept in
    /// history.
    /// </summary>
    private static bool EstMeme(CibleTrace a, CibleTrace b) =>
        a.VueProduit == b.VueProduit
        && (a.VueProduit ? a.ProduitId == b.ProduitId : a.LotId == b.LotId);

    /// <summary>
    /// Pops without pushing, so going back shrinks the stack instead of swapping two entries
    /// forever.
    /// </summary>
    private async Task RetourAsync()
    {
        if (_historique.Count == 0) return;
        var cible = _historique.Pop();
        RetourCommand.RaiseCanExecuteChanged();
        await ChargerAsync(cible, recharger: false);
    }

    /// <summary>
    /// Resolves the target in a fixed order (barcode, lot id, CNAS code, then name), loads or
    /// reuses the product data, computes off the UI thread, then applies the result. Every await is
    /// followed by a cancellation check so a superseded load stops before touching the display.
    /// </summary>
    private async Task ChargerAsync(CibleTrace cible, bool recharger)
    {
        // The earlier load is cancelled first. Its later checks then return early and cannot
        // overwrite this one's result.
        _chargement?.Cancel();
        var cts = new CancellationTokenSource();
        _chargement = cts;
        EnChargement = true;
        Erreur = null;
        try
        {
            var produitId = cible.ProduitId;
            // A barcode is resolved only when no lot id is given. A product id supplied with the
            // target wins over the product of the barcode's lot. CodeLot is then cleared, so the
            // target carries ids only.
            if (cible.LotId <= 0 && !string.IsNullOrWhiteSpace(cible.CodeLot))
            {
                var (lotId, produitDuLot) = await _repository.ResoudreCodeLotAsync(cible.CodeLot, cts.Token);
                cible = cible with
                {
                    LotId = lotId,
                    ProduitId = produitId != Guid.Empty ? produitId : produitDuLot,
                    CodeLot = null,
                };
                produitId = cible.ProduitId;
            }
            // Each later lookup runs only while no product id is known. The first source that
            // resolves one stops the chain, so a name is used only if the lot id and CNAS code
            // gave nothing.
            if (produitId == Guid.Empty && cible.LotId > 0)
                produitId = await _repository.GetProduitIdDuLotAsync(cible.LotId, cts.Token);
            if (produitId == Guid.Empty && !string.IsNullOrWhiteSpace(cible.CodeCnas))
                produitId = await _repository.GetProduitIdDuCodeCnasAsync(cible.CodeCnas, cts.Token);
            if (produitId == Guid.Empty && !string.IsNullOrWhiteSpace(cible.NomProduit))
                produitId = await _repository.ResoudreNomAsync(cible.NomProduit, cts.Token);
            if (cts.IsCancellationRequested) return;

            // No product found: typed text is turned into an error plus a pre-filled search, while
            // a bare id gets a plain "no longer exists" message. Nothing already displayed is
            // changed.
            if (produitId == Guid.Empty)
            {
                // Once a barcode has been looked up, CodeLot is null here, so the text shown falls
                // to the name, then the CNAS code, or to the generic message.
                var saisie = cible.NomProduit ?? cible.CodeLot ?? cible.CodeCnas;
                if (!string.IsNullOrWhiteSpace(saisie))
                {
                    Erreur = "« " + saisie + " » ne désigne pas un produit unique de l'officine : choisissez-le dans la recherche.";
                    // The backing field is written and the search is started explicitly. The
                    // search therefore runs even when the box already held this exact text, which
                    // the setter would skip.
                    _rechercheTexte = saisie;
                    RaisePropertyChanged(nameof(RechercheTexte));
                    _ = RechercherAsync(immediat: false);
                }
                else
                {
                    Erreur = "Ce produit ou ce lot n'existe plus dans la base de l'officine.";
                }
                return;
            }

            // The cached data is reused when the product is unchanged and no reload was asked for.
            // Moving from one lot to another of the same product therefore needs no query.
            var donnees = !recharger && _donnees?.Produit.Id == produitId
                ? _donnees
                : await _repository.ChargerAsync(produitId, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (donnees is null)
            {
                Erreur = "Ce produit n'existe plus dans la base de l'officine.";
                return;
            }

            // The lot view is chosen only if the lot belongs to the loaded product. An unknown lot
            // id quietly falls back to the product view.
            bool vueLot = !cible.VueProduit && cible.LotId > 0 && donnees.Lots.Any(l => l.Id == cible.LotId);
            // Composition and summary run on the thread pool so the UI stays responsive. The token
            // only stops the work from starting; a run already under way completes and is then
            // dropped by the next check.
            var calcul = await Task.Run(() => Calculer(donnees, vueLot ? cible.LotId : 0), cts.Token);
            if (cts.IsCancellationRequested) return;

            // Nothing is committed until the computation has succeeded and is still current. A
            // failed or cancelled load leaves the previous display, cache and _courante untouched.
            _donnees = donnees;
            // The target is stored without codes or names. EstMeme, Actualiser and the history
            // then compare and reload by id only.
            _courante = vueLot
                ? new CibleTrace(cible.LotId, produitId, null, false)
                : new CibleTrace(0, produitId, null, true);
            Appliquer(donnees, calcul, vueLot ? cible.LotId : 0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // An error caused by a cancelled load is not shown, since a newer load owns the
            // screen.
            if (!cts.IsCancellationRequested)
                Erreur = "La trace n'a pas pu être lue : " + ex.GetBaseException().Message;
        }
        finally
        {
            // Only the load that still owns _chargement ends the busy state. A superseded load
            // leaves it to its successor, so the spinner does not stop early.
            if (_chargement == cts)
            {
                EnChargement = false;
                ActualiserCommand.RaiseCanExecuteChanged();
                RetourCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// In lot view only the lot itself and its transactions are kept. Sorties, avoirs, adjustments
    /// and depots are passed whole to the composer. The summary is computed against the current
    /// local time.
    /// </summary>
    private static Calcul Calculer(DonneesTrace d, int lotId)
    {
        var lots = lotId > 0 ? d.Lots.Where(l => l.Id == lotId).ToList() : d.Lots;
        var transactions = lotId > 0 ? d.Transactions.Where(t => t.LotId == lotId).ToList() : d.Transactions;
        var mouvements = TraceStock.Composer(lots, transactions, d.Sorties, d.Avoirs, d.Ajustements, d.Depots);
        var synthese = SyntheseTraceCalcul.Calculer(mouvements, lots, d.Depots, DateTime.Now);
        var anomalies = TraceStock.Controler(lots, transactions);
        return new Calcul(mouvements, synthese, anomalies);
    }

    /// <summary>
    /// The order matters here. LotSource, Lot and Blocages must be set before ConstruirePastilles
    /// and ConstruireTuiles, which read them. Filtrer runs last, once _tousMouvements holds the new
    /// journal.
    /// </summary>
    private void Appliquer(DonneesTrace d, Calcul c, int lotId)
    {
        Produit = d.Produit;
        // First cannot fail here because ChargerAsync chose the lot view only after finding the
        // lot in d.Lots. Lot comes from the summary and may be null, in which case the product
        // tiles are built instead.
        LotSource = lotId > 0 ? d.Lots.First(l => l.Id == lotId) : null;
        Lot = lotId > 0 ? c.Synthese.Lots.FirstOrDefault(l => l.LotId == lotId) : null;
        Synthese = c.Synthese;
        _tousMouvements = c.Mouvements;

        Anomalies.Clear();
        foreach (var anomalie in c.Anomalies)
            Anomalies.Add(anomalie);
        Blocages.Clear();
        // In product view every block is kept. In lot view, only blocks that target no lot (the
        // whole product) or this lot are kept.
        foreach (var blocage in d.Blocages.Where(b => lotId == 0 || b.LotId is null || b.LotId == lotId))
            Blocages.Add(blocage);
        RaisePropertyChanged(nameof(AAnomalies));
        RaisePropertyChanged(nameof(ABlocages));

        Titre = d.Produit.Nom;
        SousTitre = LotSource is { } lot
            ? "Lot " + lot.CodeBarre
              + (string.IsNullOrWhiteSpace(lot.NumeroLot) ? "" : " · n° " + lot.NumeroLot)
              + (lot.Expiration is { } expiration ? $" · expire le {expiration:dd/MM/yyyy}" : "")
            : $"{d.Lots.Count} lot(s) · {c.Mouvements.Count} mouvement(s) de stock";
        // Three cases: no anomaly and no movement, no anomaly with movements, or a count of
        // anomalies, which wins whatever the movement count is.
        Controle = c.Anomalies.Count == 0
            ? (c.Mouvements.Count == 0 ? "Aucun mouvement" : "✓ Stock cohérent avec ses mouvements")
            : $"⚠ {c.Anomalies.Count} incohérence(s)";

        ConstruirePastilles(d, lotId);
        ConstruireTuiles(c.Synthese, lotId);
        RaisePropertyChanged(nameof(TuilesCompactes));
        RaisePropertyChanged(nameof(AUneCible));
        RaisePropertyChanged(nameof(EstVueLot));
        RaisePropertyChanged(nameof(EstVueProduit));
        Filtrer();

        // On entering a lot view, tab 3 or tab 4 sends the user back to tab 0. The other tabs stay
        // where they are.
        if (EstVueLot && OngletIndex is 3 or 4)
            OngletIndex = 0;
    }

    /// <summary>
    /// A successor badge takes precedence over the disabled badge, so a merged product never shows
    /// both.
    /// </summary>
    private void ConstruirePastilles(DonneesTrace d, int lotId)
    {
        Pastilles.Clear();
        var produit = d.Produit;
        if (produit.Successeur.HasValue)
            Pastilles.Add(new Pastille("Fusionné dans « " + (produit.SuccesseurNom ?? "?") + " »", TonTuile.Danger,
                "Ce produit a été fusionné : son stock et ses ventes futures vivent sur le produit gagnant."));
        else if (!produit.Actif || produit.Supprime)
            Pastilles.Add(new Pastille("Produit désactivé", TonTuile.Danger,
                "Ni la vente ni la recherche de lot ne le proposent."));

        if (lotId > 0 && LotSource is { } lot)
        {
            if (lot.DateCloture is { } cloture)
                Pastilles.Add(new Pastille($"Entrée clôturée le {cloture:dd/MM/yyyy}", TonTuile.Alerte, null));
            if (lot.IsVrac)
                Pastilles.Add(new Pastille("Vente en vrac", TonTuile.Info, null));
            if (lot.NatureEntree == NatureEntree.Achat && lot.TypeDocument == TypeEntree.BL)
                Pastilles.Add(new Pastille("Reçu sur BL", TonTuile.Alerte, "Lot entré sur bon de livraison"));
        }

        // One danger badge per block already kept by Appliquer. The tooltip always gives the date
        // it was set, prefixed by the reason when there is one.
        foreach (var blocage in Blocages)
            Pastilles.Add(new Pastille(blocage.Cible + " : " + blocage.Description, TonTuile.Danger,
                string.IsNullOrWhiteSpace(blocage.Motif)
                    ? $"Posé le {blocage.CreeLe:dd/MM/yyyy}"
                    : $"{blocage.Motif} — posé le {blocage.CreeLe:dd/MM/yyyy}"));
    }

    /// <summary>
    /// At most two decimals, trailing zeros dropped: 12.50 gives "12,5" and 3 gives "3".
    /// </summary>
    private static string Q(decimal q) => q.ToString("0.##", Fr);

    /// <summary>
    /// Two decimals with French grouping, so 1234.5 gives "1 234,50 DA".
    /// </summary>
    private static string Da(decimal v) => v.ToString("N2", Fr) + " DA";

    /// <summary>
    /// A missing date shows as a dash rather than an empty cell.
    /// </summary>
    private static string D(DateTime? d) => d is { } date ? date.ToString("dd/MM/yyyy", Fr) : "—";

    /// <summary>
    /// The value is a fraction: 0.256 gives "26 %", and 1 gives "100 %".
    /// </summary>
    private static string Pct(double v) => v.ToString("P0", Fr);

    /// <summary>
    /// Zero or a negative count gives "aujourd'hui", 1 gives "hier", and 5 gives "il y a 5 j".
    /// </summary>
    private static string Jours(int j) => j <= 0 ? "aujourd'hui" : j == 1 ? "hier" : $"il y a {j} j";

    /// <summary>
    /// The lot tiles are built only when both the summary entry and the source row of the lot
    /// exist. Otherwise the method falls through to the product tiles.
    /// </summary>
    private void ConstruireTuiles(SyntheseTrace s, int lotId)
    {
        Tuiles.Clear();

        if (lotId > 0 && Lot is { } lot && LotSource is { } source)
        {
            Tuiles.Add(new Tuile("Stock du lot", Q(lot.Stock), "sur " + Q(lot.Recu) + " reçu(s)",
                lot.Stock <= 0 ? TonTuile.Neutre : TonTuile.Info, null));
            Tuiles.Add(new Tuile("Écoulé", Pct(lot.Ecoulement),
                lot.Epuise is { } epuise
                    ? $"épuisé le {D(epuise)} ({lot.JoursPourEcouler} j)"
                    : Q(lot.Vendu) + " vendu(s)",
                lot.Ecoulement >= 1d ? TonTuile.Succes : TonTuile.Neutre, null));
            // Danger or alert applies only while stock remains. A negative day count is shown as
            // elapsed days, so -4 gives "périmé depuis 4 j".
            Tuiles.Add(new Tuile("Péremption", D(lot.Expiration),
                lot.JoursAvantPeremption is { } j
                    ? (j < 0 ? $"périmé depuis {-j} j" : $"dans {j} j")
                    : "sans date",
                lot.EstPerime && lot.Stock > 0 ? TonTuile.Danger
                    : lot.EstProchePeremption && lot.Stock > 0 ? TonTuile.Alerte
                    : TonTuile.Neutre, null));
            Tuiles.Add(new Tuile("Entré le", D(source.DateEntree), $"{lot.Origine} · il y a {lot.AgeJours} j", TonTuile.Neutre,
                string.IsNullOrWhiteSpace(source.NumeroPiece) ? null : "Pièce " + source.NumeroPiece));
            if (!string.IsNullOrWhiteSpace(source.Tiers))
                Tuiles.Add(new Tuile(source.NatureEntree == NatureEntree.Achat ? "Fournisseur" : "Provenance", source.Tiers,
                    string.IsNullOrWhiteSpace(source.NumeroPiece) ? null : "n° " + source.NumeroPiece, TonTuile.Neutre, null));
            // Days since the last sale compare the date part with today's date, so a sale made
            // earlier today counts as 0 and shows "aujourd'hui".
            Tuiles.Add(new Tuile("Vendu", Q(lot.Vendu),
                s.DerniereVente is { } derniere
                    ? "dernière vente " + Jours((int)(DateTime.Today - derniere.Date).TotalDays)
                    : "aucune vente",
                lot.Vendu > 0 ? TonTuile.Succes : TonTuile.Neutre, null));
            Tuiles.Add(new Tuile("Clients servis", s.NbClients.ToString(Fr), $"{s.NbPassages} passage(s)", TonTuile.Neutre, null));
            if (lot.Retours != 0)
                Tuiles.Add(new Tuile("Retours clients", Q(lot.Retours), null, TonTuile.Alerte, null));
            if (lot.Pertes != 0)
                Tuiles.Add(new Tuile("Pertes", Q(lot.Pertes), "périmés, abîmés, démarque", TonTuile.Danger, null));
            if (lot.Avoirs != 0)
                Tuiles.Add(new Tuile("Rendu au fournisseur", Q(lot.Avoirs), "avoirs", TonTuile.Neutre, null));
            Tuiles.Add(new Tuile("Prix de vente", Da(source.PrixVente),
                source.Ppa > 0 && source.Ppa != source.PrixVente ? "PPA " + Da(source.Ppa) : null, TonTuile.Neutre, null));
            // Cost tiles need the "Marges" right and a positive cost. The positive cost also keeps
            // the margin division away from zero. Example: price 120 and cost 100 give a margin of
            // 20, shown as 20 %.
            if (VoitCouts && source.Net > 0)
            {
                var marge = source.PrixVente - source.Net;
                Tuiles.Add(new Tuile("Coût de revient", Da(source.Net), "achat TTC " + Da(source.PrixAchatTtc), TonTuile.Neutre, null));
                Tuiles.Add(new Tuile("Marge unitaire", Da(marge), Pct((double)(marge / source.Net)),
                    marge < 0 ? TonTuile.Danger : marge == 0 ? TonTuile.Alerte : TonTuile.Succes, null));
            }
            return;
        }

        // An empty stock is shown as danger only if the product sold within 90 days. An empty
        // stock with no recent sale stays neutral.
        Tuiles.Add(new Tuile("Stock actuel", Q(s.Stock), $"{s.NbLotsEnStock} lot(s) en stock sur {s.NbLots}",
            s.Stock <= 0 ? (s.Vendu90j > 0 ? TonTuile.Danger : TonTuile.Neutre) : TonTuile.Info, null));
        Tuiles.Add(new Tuile("Vendu sur 30 j", Q(s.Vendu30j),
            "90 j : " + Q(s.Vendu90j) + " · 12 mois : " + Q(s.Vendu365j), TonTuile.Succes, null));
        Tuiles.Add(new Tuile("Moyenne mensuelle", Q(s.MoyenneMensuelle), "sur les 12 derniers mois", TonTuile.Neutre, null));

        var couverture = s.CouvertureJours;
        // Coverage under 7 days is danger and under 21 is alert. For example, 10 days gives alert.
        // No value means no recent sale, shown as a dash.
        Tuiles.Add(new Tuile("Couverture",
            couverture.HasValue ? $"{couverture.Value} j" : "—",
            couverture.HasValue ? "au rythme des 90 derniers jours" : "pas de vente récente",
            couverture.HasValue
                ? (couverture.Value < 7 ? TonTuile.Danger : couverture.Value < 21 ? TonTuile.Alerte : TonTuile.Neutre)
                : TonTuile.Neutre,
            "Nombre de jours que le stock actuel tiendra au rythme de vente des 90 derniers jours"));

        // A product never sold has no day count. Its comparison with 180 is false, so it is never
        // flagged as dormant.
        bool dormant = s.JoursSansVente > 180 && s.Stock > 0;
        Tuiles.Add(new Tuile("Dernière vente", D(s.DerniereVente),
            s.JoursSansVente is { } sansVente ? Jours(sansVente) : "jamais vendu",
            dormant ? TonTuile.Alerte : TonTuile.Neutre,
            dormant ? "Stock dormant : plus de six mois sans vente" : null));

        var avantPeremption = s.JoursProchainePeremption;
        // The next expiry within 30 days is danger and within 90 is alert. With no dated lot in
        // stock the tile stays neutral.
        Tuiles.Add(new Tuile("Prochaine péremption", D(s.ProchainePeremption),
            avantPeremption.HasValue
                ? $"dans {avantPeremption.Value} j · {Q(s.QteProchePeremption)} à ≤ 90 j"
                : "aucun lot daté en stock",
            avantPeremption.HasValue
                ? (avantPeremption.Value <= 30 ? TonTuile.Danger : avantPeremption.Value <= 90 ? TonTuile.Alerte : TonTuile.Neutre)
                : TonTuile.Neutre, null));

        if (s.QtePerimeeEnStock > 0)
            Tuiles.Add(new Tuile("Périmé en stock", Q(s.QtePerimeeEnStock), "à sortir du rayon", TonTuile.Danger, null));

        Tuiles.Add(new Tuile("Reçu au total", Q(s.Recu),
            $"{s.NbFournisseurs} fournisseur(s) · depuis {D(s.PremiereEntree)}", TonTuile.Neutre, null));
        Tuiles.Add(new Tuile("Dernière réception", D(s.DerniereEntree),
            s.DerniereEntree is { } entree ? Jours((int)(DateTime.Today - entree.Date).TotalDays) : null,
            TonTuile.Neutre, null));
        Tuiles.Add(new Tuile("Clients servis", s.NbClients.ToString(Fr), $"{s.NbPassages} passage(s) en caisse", TonTuile.Neutre, null));

        if (s.Vendu > 0)
            Tuiles.Add(new Tuile("Part CHIFA", Pct(s.PartChifa),
                "libre : " + Q(s.VenduLibre) + " · CHIFA : " + Q(s.VenduChifa), TonTuile.Info, null));
        if (s.Retours != 0)
            Tuiles.Add(new Tuile("Retours clients", Q(s.Retours), Pct(s.TauxRetour) + " des ventes",
                s.TauxRetour > 0.05 ? TonTuile.Alerte : TonTuile.Neutre, null));
        // Losses above 2 % of the quantity received are danger. Any smaller non-zero loss is still
        // shown as alert.
        if (s.Pertes != 0)
            Tuiles.Add(new Tuile("Pertes", Q(s.Pertes), Pct(s.TauxPerte) + " des quantités reçues",
                s.TauxPerte > 0.02 ? TonTuile.Danger : TonTuile.Alerte, null));
        if (s.Avoirs != 0)
            Tuiles.Add(new Tuile("Rendu aux fournisseurs", Q(s.Avoirs), "avoirs", TonTuile.Neutre, null));
        if (s.DelaiMoyenEcoulementJours is { } delai)
            Tuiles.Add(new Tuile("Écoulement d'un lot", $"{delai} j", "en moyenne, de la réception à l'épuisement", TonTuile.Neutre, null));
        if (s.PrixVenteActuel is { } prix)
            Tuiles.Add(new Tuile("Prix de vente", Da(prix), "lot servi en premier (péremption la plus proche)", TonTuile.Neutre, null));

        if (VoitCouts)
        {
            if (s.DernierCout is { } cout)
                Tuiles.Add(new Tuile("Dernier coût", Da(cout),
                    s.CoutMoyenPondere is { } coutMoyen ? "coût moyen pondéré " + Da(coutMoyen) : null,
                    TonTuile.Neutre, null));
            if (s.MargeUnitaire is { } margeUnitaire)
                Tuiles.Add(new Tuile("Marge unitaire", Da(margeUnitaire),
                    s.MargePourcent is { } pourcent ? Pct(pourcent) : null,
                    margeUnitaire < 0 ? TonTuile.Danger : TonTuile.Succes, null));
            if (s.ValeurStock is { } valeur)
                Tuiles.Add(new Tuile("Valeur du stock", Da(valeur), "au coût de revient", TonTuile.Neutre, null));
        }
    }

    /// <summary>
    /// Rebuilds the shown journal from _tousMouvements in three steps: period, category filter,
    /// then free text. The visible totals and summaries are recomputed from the lines that remain.
    /// </summary>
    private void Filtrer()
    {
        IEnumerable<MouvementTrace> journal = _tousMouvements;
        if (Periode.Jours is { } jours)
        {
            // The window includes today. For 7 days the start is today minus 6 at midnight, so
            // seven calendar days are kept.
            var debut = DateTime.Today.AddDays(-jours + 1);
            journal = journal.Where(m => m.Date >= debut);
        }
        journal = journal.Where(Filtre.Garde);

        // The text is trimmed and matched anywhere in eight fields, ignoring case under the
        // current culture. Empty fields are skipped by Contient.
        var texte = FiltreTexte?.Trim();
        if (!string.IsNullOrEmpty(texte))
            journal = journal.Where(m =>
                Contient(m.Nature, texte) || Contient(m.Tiers, texte) || Contient(m.Piece, texte)
                || Contient(m.LotCode, texte) || Contient(m.NumeroLot, texte) || Contient(m.Employe, texte)
                || Contient(m.Detail, texte) || Contient(m.Depot, texte));

        // The filtered lines are reversed into a list once, so the newest shows first and the sums
        // below do not rerun the filters.
        var affiches = journal.Reverse().ToList();
        Mouvements = affiches;

        var entrees = affiches.Where(m => m.Qte > 0).Sum(m => m.Qte);
        var sorties = affiches.Where(m => m.Qte < 0).Sum(m => -m.Qte);
        // When filters remove lines, the count shows what is left out of the total. For example,
        // 40 of 120 moves with 30 in and 18 out reads "40 sur 120 mouvement(s) · +30 / −18".
        ResumeJournal = affiches.Count == _tousMouvements.Count
            ? $"{affiches.Count} mouvement(s) · +{Q(entrees)} / −{Q(sorties)}"
            : $"{affiches.Count} sur {_tousMouvements.Count} mouvement(s) · +{Q(entrees)} / −{Q(sorties)}";

        var (lignesEntrees, lignesSorties) = SeparerEntreesSorties(affiches);
        Entrees = lignesEntrees;
        Sorties = lignesSorties;
        TotalEntrees = entrees;
        TotalSorties = sorties;
        // The sign is written separately from the absolute value. With 30 in and 48 out, the
        // summary ends "solde −18".
        var solde = entrees - sorties;
        ResumeEntreesSorties =
            $"{lignesEntrees.Count} entrée(s) · {lignesSorties.Count} sortie(s) · solde {(solde >= 0 ? "+" : "−")}{Q(Math.Abs(solde))}";
    }

    /// <summary>
    /// Keeps the journal order. Lines with a zero quantity fall in neither list.
    /// </summary>
    internal static (List<MouvementTrace> Entrees, List<MouvementTrace> Sorties) SeparerEntreesSorties(IEnumerable<MouvementTrace> journal)
    {
        var lignes = journal.ToList();
        return (lignes.Where(m => m.Qte > 0).ToList(), lignes.Where(m => m.Qte < 0).ToList());
    }

    private static bool Contient(string? s, string texte) =>
        s != null && s.IndexOf(texte, StringComparison.CurrentCultureIgnoreCase) >= 0;

    /// <summary>
    /// Cancels any search still pending. Under two trimmed characters, no query is made and the
    /// panel is closed.
    /// </summary>
    private async Task RechercherAsync(bool immediat)
    {
        _recherche?.Cancel();
        var cts = new CancellationTokenSource();
        _recherche = cts;

        var texte = RechercheTexte.Trim();
        if (texte.Length < 2)
        {
            Resultats.Clear();
            RechercheOuverte = false;
            return;
        }

        try
        {
            // Typing waits 300 ms. A new keystroke in that time cancels this wait, and the
            // resulting OperationCanceledException is swallowed below.
            if (!immediat)
                await Task.Delay(300, cts.Token);
            var resultats = await _repository.RechercherAsync(texte, cts.Token);
            if (cts.IsCancellationRequested) return;

            // A single result opens on its own when the search was explicit. While typing, only a
            // single lot match opens by itself; a single product match is listed instead.
            if (resultats.Count == 1 && (immediat || resultats[0].LotId.HasValue))
            {
                Resultats.Clear();
                RechercheOuverte = false;
                var seul = resultats[0];
                await NaviguerAsync(new CibleTrace(seul.LotId ?? 0, seul.ProduitId, null, VueProduit: seul.LotId is null));
                return;
            }

            Resultats.Clear();
            foreach (var resultat in resultats)
                Resultats.Add(resultat);
            // The message is cleared whenever there are results, so an earlier "no match" or error
            // text does not linger.
            RechercheMessage = resultats.Count == 0 ? "Aucun produit ni lot ne correspond." : "";
            RechercheOuverte = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure keeps the panel open with an empty list and the reason, rather than
            // closing silently.
            RechercheMessage = "Recherche impossible : " + ex.GetBaseException().Message;
            Resultats.Clear();
            RechercheOuverte = true;
        }
    }

    /// <summary>
    /// Lines with no openable document are ignored. Navigation runs on the UI dispatcher, passing
    /// the document id under "Id" to the view named by the line, then brings the main window
    /// forward.
    /// </summary>
    private void OuvrirPiece(MouvementTrace m)
    {
        var piece = m?.Ouvrir;
        if (piece is null) return;
        try
        {
            var parametres = new NavigationParameters();
            parametres.Add("Id", piece.Id);
            Application.Current.Dispatcher.Invoke(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", piece.Vue, parametres);
                Application.Current.MainWindow?.Activate();
            });
        }
        catch (Exception ex)
        {
            Erreur = "La pièce n'a pas pu être ouverte : " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Cancels any load and any search still running. Each call is guarded separately, so a failure
    /// on the first does not skip the second.
    /// </summary>
    public void Dispose()
    {
        try { _chargement?.Cancel(); } catch { }
        try { _recherche?.Cancel(); } catch { }
    }

    /// <summary>Le résultat du calcul en arrière-plan, remis d'un bloc sur le fil de l'IHM.</summary>
    private sealed record Calcul(List<MouvementTrace> Mouvements, SyntheseTrace Synthese, List<AnomalieTrace> Anomalies);
}
