using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Qui va se faire servir un produit tueur, avant même que la liste arrive à la vérification.
/// </summary>
public class PredictionTueursService
{
    public static readonly TimeSpan DureeGraphe = TimeSpan.FromHours(6);
    public static readonly TimeSpan DureeTueurs = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan AttenteApresEchec = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Two years of billing history, counted back from today at each rebuild.
    /// </summary>
    public const int JoursAppris = 730;

    private readonly ChifaMedicamentRepository _chifaMedicamentRepository;
    private readonly ProduitsTueursMajorationService _tueursService;

    private GrapheCoPrescription? _graphe;
    private Task<GrapheCoPrescription?>? _grapheEnCours;
    private DateTime _grapheLu = DateTime.MinValue;
    // Le dernier essai a échoué : on n'en relance pas un à chaque ouverture de facture.
    private DateTime _grapheEchec = DateTime.MinValue;

    private ChargementTueurs? _tueurs;
    private Task<ChargementTueurs?>? _tueursEnCours;
    private DateTime _tueursLus = DateTime.MinValue;
    private DateTime _tueursEchec = DateTime.MinValue;

    private readonly object _verrou = new();

    public PredictionTueursService(
        ChifaMedicamentRepository chifaMedicamentRepository,
        ProduitsTueursMajorationService tueursService)
    {
        _chifaMedicamentRepository = chifaMedicamentRepository
            ?? throw new ArgumentNullException(nameof(chifaMedicamentRepository));
        _tueursService = tueursService ?? throw new ArgumentNullException(nameof(tueursService));
    }

    /// <summary>
    /// Les tueurs les plus probables pour ce patient, du plus probable au moins probable.
    /// Aucune exception hors annulation : sans graphe — pas encore prêt, pas de patient, pas de base —
    /// c'est une liste vide.
    /// </summary>
    public async Task<IReadOnlyList<TueurProbable>> PredireAsync(
        string nss,
        string rang,
        IReadOnlyCollection<string>? codesPanier,
        CancellationToken ct)
    {
        // Any failure other than cancellation turns into an empty list, so the billing screen
        // never sees an exception from here.
        try
        {
            var graphe = await GrapheAsync();
            var tueurs = await TueursAsync();
            // Cancellation is checked only after both caches are obtained: their loads are not
            // cancelled and go on filling the cache.
            ct.ThrowIfCancellationRequested();
            if (graphe == null || tueurs == null || tueurs.Tueurs.Count == 0)
                return Array.Empty<TueurProbable>();

            // Calculé hors du thread appelant.
            return await Task.Run(() =>
            {
                // Blank basket codes, and codes the graph does not know, are dropped rather than
                // failing the prediction.
                var noeuds = (codesPanier ?? Array.Empty<string>())
                    .Select(c => NoeudDuCode(c, graphe, tueurs.Fiches))
                    .Where(n => n != null)
                    .Select(n => n!)
                    .ToList();

                var profil = graphe.Profil(nss, rang, DateTime.Today);
                var predictions = graphe.Predire(profil, noeuds);
                return TueursProbables.Classer(tueurs.Tueurs, predictions, NomLisible, resoudre: graphe.Resoudre,
                    codesServis: graphe.CodesServis(nss, rang));
            }, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Array.Empty<TueurProbable>();
        }
    }

    /// <summary>
    /// Un code du panier devient un nœud du graphe : par sa fiche tarifaire quand elle existe,
    /// sinon par le graphe lui-même.
    /// </summary>
    private static string? NoeudDuCode(
        string code,
        GrapheCoPrescription graphe,
        IReadOnlyDictionary<string, FicheChifaTarifaire> fiches)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // The tariff sheet is looked up on the trimmed code, but the graph fallback receives the
        // code as given.
        if (fiches.TryGetValue(code.Trim(), out var fiche))
            return graphe.Resoudre(GrapheCoPrescription.Noeud(fiche.NomDci, fiche.CodeCnas));
        return graphe.NoeudDe(code);
    }

    /// <summary>
    /// Le nom d'un nœud tel qu'on le lit : un nœud de code CNAS devient « le code … ».
    /// </summary>
    private static string NomLisible(string noeud)
    {
        // Ordinal comparison: the prefix is a fixed key, not text shown to the user.
        if (!noeud.StartsWith("CNAS:", StringComparison.Ordinal)) return noeud;
        return "le code " + noeud.Substring("CNAS:".Length);
    }

    // ------------------------------------------------------------------
    // Le graphe : un cache, mais un seul chargement à la fois.
    //
    // Un appel qui arrive pendant un chargement reçoit le graphe précédent s'il y en a un,
    // sinon le chargement en cours.
    // ------------------------------------------------------------------

    private Task<GrapheCoPrescription?> GrapheAsync()
    {
        lock (_verrou)
        {
            var maintenant = DateTime.Now;
            // A graph younger than six hours is returned without touching the database.
            if (_graphe != null && maintenant - _grapheLu < DureeGraphe)
                return Task.FromResult<GrapheCoPrescription?>(_graphe);
            // Only one build at a time; callers with an old graph keep it rather than waiting.
            if (_grapheEnCours != null)
                return _graphe != null
                    ? Task.FromResult<GrapheCoPrescription?>(_graphe)
                    : _grapheEnCours;
            // For five minutes after a failure no rebuild is started; the old graph, or null, is
            // returned instead.
            if (maintenant - _grapheEchec < AttenteApresEchec)
                return Task.FromResult(_graphe);
            // The database read runs off the calling thread; with an older graph on hand, the
            // caller gets it immediately and the new one serves later calls.
            _grapheEnCours = Task.Run(ConstruireGrapheAsync);
            return _graphe != null
                ? Task.FromResult<GrapheCoPrescription?>(_graphe)
                : _grapheEnCours;
        }
    }

    private async Task<GrapheCoPrescription?> ConstruireGrapheAsync()
    {
        try
        {
            var (lignes, libelles) = await _chifaMedicamentRepository.GetLignesFacturesPourGrapheAsync(
                DateTime.Today.AddDays(-JoursAppris));
            var graphe = GrapheCoPrescription.Construire(lignes, libelles);
            // The cache, its timestamp and the end of the load are updated under one lock, so that
            // GrapheAsync never sees a graph without its date.
            lock (_verrou)
            {
                _graphe = graphe;
                _grapheLu = DateTime.Now;
                _grapheEnCours = null;
            }
            return graphe;
        }
        catch
        {
            lock (_verrou)
            {
                _grapheEchec = DateTime.Now;
                _grapheEnCours = null;
                // A failed rebuild keeps the previous graph rather than clearing it.
                return _graphe; // le vieux, ou rien
            }
        }
    }

    private Task<ChargementTueurs?> TueursAsync()
    {
        lock (_verrou)
        {
            var maintenant = DateTime.Now;
            // The killer list expires after ten minutes, much sooner than the graph, since stock
            // and prices change faster.
            if (_tueurs != null && maintenant - _tueursLus < DureeTueurs)
                return Task.FromResult<ChargementTueurs?>(_tueurs);
            if (_tueursEnCours != null)
                return _tueurs != null
                    ? Task.FromResult<ChargementTueurs?>(_tueurs)
                    : _tueursEnCours;
            if (maintenant - _tueursEchec < AttenteApresEchec)
                return Task.FromResult(_tueurs);
            _tueursEnCours = Task.Run(ChargerTueursAsync);
            return _tueurs != null
                ? Task.FromResult<ChargementTueurs?>(_tueurs)
                : _tueursEnCours;
        }
    }

    /// <summary>
    /// Errors are swallowed here; a result carrying Echec counts as a failure just like an
    /// exception.
    /// </summary>
    private async Task<ChargementTueurs?> ChargerTueursAsync()
    {
        ChargementTueurs? resultat = null;
        try
        {
            resultat = await _tueursService.ChargerAsync();
        }
        catch
        {
        }
        lock (_verrou)
        {
            _tueursEnCours = null;
            // Un essai raté ne gagne pas la place d'un rendu valide : on en garde un sans l'autre.
            if (resultat != null && resultat.Echec == null)
            {
                _tueurs = resultat;
                _tueursLus = DateTime.Now;
            }
            else
            {
                _tueursEchec = DateTime.Now;
            }
            // Returns the last valid list, possibly an old one, or null when none has ever loaded.
            return _tueurs;
        }
    }
}
