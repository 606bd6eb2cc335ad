/*
 * Builds a Chifa suggestion for the cart lines by loading the stock lots of their line entry ids,
 * plus generic equivalents found by CNAS code, for the main depot. It then fills each lot's
 * medicine with Chifa data and hands everything to ChifaSuggestionCalculator on a background task.
 * Loaded lots are cached by the set of line entry ids and reused while that set is unchanged.
 * Because the same lot objects are reused, each recalculation first waits for the previous one and
 * resets every lot's QteStock to its value at load time. Candidate annotation loads its own lots
 * without the cache, and ContexteInsuline is a plain holder with a shared empty instance.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Calcule la suggestion Chifa à partir des lots en stock des lignes, avec un cache des lots par ensemble de lignes.
/// </summary>
public class ChifaSuggestionService
{
    private readonly LigneEntreeRepository _ligneEntreeRepository;
    private readonly ChifaMedicamentRepository _chifaMedicamentRepository;
    /// <summary>
    /// The line entry ids the cached lots were loaded for. They are compared with SetEquals, so
    /// order and repeats in the cart do not force a reload.
    /// </summary>
    private HashSet<int> _cacheIds = new();
    private LotsPourSuggestionChifa? _cacheLots;
    /// <summary>
    /// QteStock per lot id as loaded, used to reset the cached lots before each recalculation.
    /// </summary>
    private Dictionary<int, decimal> _qteStockInitiale = new();
    /// <summary>
    /// Kept so that cache hits pass the calculator the same completeness flag as the load that
    /// filled the cache.
    /// </summary>
    private bool _cacheHydratationIncomplete;
    /// <summary>
    /// The last calculation task. It starts completed, so the first cache hit does not wait.
    /// </summary>
    private Task _calculEnCours = Task.CompletedTask;

    public ChifaSuggestionService(LigneEntreeRepository ligneEntreeRepository, ChifaMedicamentRepository chifaMedicamentRepository)
    {
        _ligneEntreeRepository = ligneEntreeRepository ?? throw new ArgumentNullException(nameof(ligneEntreeRepository));
        _chifaMedicamentRepository = chifaMedicamentRepository ?? throw new ArgumentNullException(nameof(chifaMedicamentRepository));
    }

    /// <summary>
    /// Forces the next CalculerAsync to reload lots. A calculation already running is not affected.
    /// </summary>
    public void InvaliderCache()
    {
        _cacheIds = new HashSet<int>();
        _cacheLots = null;
        _qteStockInitiale = new Dictionary<int, decimal>();
        _cacheHydratationIncomplete = false;
    }

    /// <summary>
    /// Returns null for empty input, for no positive ids, when no lots are found, or on any error
    /// other than cancellation, which is rethrown.
    /// </summary>
    public async Task<SuggestionChifa?> CalculerAsync(
        IReadOnlyList<LigneSortieChifaSet> lignes, decimal tauxBenef, CancellationToken ct,
        bool proposerMajorationMaximale = true)
    {
        try
        {
            if (lignes is null || lignes.Count == 0) return null;

            // Ids of zero or less are dropped; for example, lines with ids 5, 5 and 0 give the set
            // {5}.
            var ids = lignes.Where(l => l.LigneEntreesId > 0).Select(l => l.LigneEntreesId).ToHashSet();
            if (ids.Count == 0) return null;

            if (_cacheLots is null || !_cacheIds.SetEquals(ids))
            {
                // Échec silencieux volontaire : l'absence d'équivalents ne doit pas bloquer le calcul.
                IReadOnlyDictionary<string, IReadOnlyList<string>>? equivalents = null;
                try
                {
                    var codesCnas = lignes.Select(l => l.CodeCNAS).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
                    if (codesCnas.Count > 0)
                        equivalents = await _chifaMedicamentRepository.GetEquivalentsGeneriquesAsync(codesCnas, ct);
                }
                catch { }

                // If loading equivalents failed, equivalents is still null here and lots are
                // loaded without them.
                var lots = await _ligneEntreeRepository.GetLotsPourSuggestionChifaAsync(ids, DepotsCache.PrincipalId, ct, equivalents);
                if (lots.LotsParProduit.Count == 0) return null;

                var hydratationComplete = await HydraterDepuisChifaAsync(lots, ct);
                _cacheHydratationIncomplete = !hydratationComplete;

                _cacheLots = lots;
                _cacheIds = ids;
                // A lot can appear under several products. DistinctBy keeps its first occurrence,
                // because ToDictionary throws on a duplicate id.
                _qteStockInitiale = lots.LotsParProduit
                    .SelectMany(v => v.Value)
                    .DistinctBy(l => l.Id)
                    .ToDictionary(l => l.Id, l => l.QteStock);
            }
            else
            {
                // Cache valide : on restaure la QteStock de chaque lot à son état d'origine avant chaque recalcul.
                // Un calcul précédent encore en cours sur ces lots est attendu avant la restauration.
                while (!_calculEnCours.IsCompleted) { try { await _calculEnCours; } catch { } }
                foreach (var lot in _cacheLots.LotsParProduit.Values.SelectMany(v => v).DistinctBy(l => l.Id))
                {
                    if (_qteStockInitiale.TryGetValue(lot.Id, out var qteInitiale))
                        lot.QteStock = qteInitiale;
                }
            }

            ct.ThrowIfCancellationRequested();

            // The list is copied so later changes to the caller's list do not reach the background
            // task; the line objects themselves are shared.
            var lignesSnapshot = lignes.ToList();

            // Locals are captured so that a later InvaliderCache or reload cannot change what this
            // task reads.
            var lotsSnapshot = _cacheLots;
            var hydratationIncomplete = _cacheHydratationIncomplete;
            var calcul = Task.Run(() =>
                ChifaSuggestionCalculator.Calculer(lignesSnapshot, lotsSnapshot!, tauxBenef, hydratationIncomplete, proposerMajorationMaximale), ct);
            // The task is stored before awaiting so that a concurrent cache hit waits for it
            // before resetting quantities.
            _calculEnCours = calcul;
            return await calcul;
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Chiffre l'impact Chifa de chaque candidat de substitution et le reporte sur le candidat.
    /// </summary>
    public async Task AnnoterCandidatsAsync(
        IReadOnlyList<LigneStockDto> candidats, IReadOnlyList<LigneSortieChifaSet> lignesPanier, decimal tauxBenef, CancellationToken ct)
    {
        // All errors and cancellation are swallowed; in those cases the candidates keep their
        // previous ImpactChifaDa.
        try
        {
            if (candidats is null || candidats.Count == 0) return;

            // Bulk candidates are excluded, so a list of only bulk items changes nothing.
            var idsCandidats = candidats.Where(c => !c.IsVrac).Select(c => c.Id).ToHashSet();
            if (idsCandidats.Count == 0) return;

            var lots = await _ligneEntreeRepository.GetLotsPourSuggestionChifaAsync(
                idsCandidats.Concat((lignesPanier ?? []).Where(l => l.LigneEntreesId > 0).Select(l => l.LigneEntreesId)).Distinct().ToList(),
                DepotsCache.PrincipalId, ct, null);

            // Only lots of the first candidate's product are evaluated. Candidates of any other
            // product end up with a null impact.
            if (!lots.ProduitParLigneEntree.TryGetValue(candidats[0].Id, out var produitCandidat) ||
                !lots.LotsParProduit.TryGetValue(produitCandidat, out var lotsProduit)) return;

            // The completeness result is ignored here, unlike in CalculerAsync.
            await HydraterDepuisChifaAsync(lots, ct);

            var lotsCandidats = lotsProduit.Where(l => idsCandidats.Contains(l.Id)).ToList();
            if (lotsCandidats.Count == 0) return;

            // On reprend la quantité déjà en panier pour le produit candidat (1 par défaut).
            var qte = (lignesPanier ?? []).Where(l => lots.ProduitParLigneEntree.TryGetValue(l.LigneEntreesId, out var p) && p == produitCandidat).Sum(l => l.Qte);
            if (qte <= 0) qte = 1;
            var panierSnapshot = (lignesPanier ?? []).ToList();

            var impacts = await Task.Run(() => ChifaSuggestionCalculator.EvaluerLotsCandidats(panierSnapshot, lots, tauxBenef, produitCandidat, lotsCandidats, qte), ct);
            // A cancellation that arrives after the computation leaves the candidates untouched.
            if (ct.IsCancellationRequested) return;
            // Candidates without a computed impact are set to null, which overwrites any earlier
            // value.
            foreach (var c in candidats) c.ImpactChifaDa = impacts.TryGetValue(c.Id, out var v) ? v : null;
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Complète les médicaments des lots avec leurs données chifa (tarif de référence, local, générique,
    /// médicament, remboursable). Retourne false si un code CNAS n'a pas été résolu ou en cas d'erreur.
    /// </summary>
    private async Task<bool> HydraterDepuisChifaAsync(LotsPourSuggestionChifa lots, CancellationToken ct)
    {
        // Distinct works on object references, so one medicine object shared by several lots is
        // requested and updated once.
        var meds = lots.LotsParProduit.Values.SelectMany(v => v).Select(l => l.Produit)
            .OfType<SPMedicament>().Where(m => !string.IsNullOrEmpty(m.CodeCNAS)).Distinct().ToList();
        // Having nothing to resolve counts as complete.
        if (meds.Count == 0) return true;
        try
        {
            var donneesParCnas = await _chifaMedicamentRepository.GetDonneesChifaParCodeCnasAsync(meds.Select(m => m.CodeCNAS!), ct);
            var toutResolu = true;
            foreach (var med in meds)
                if (donneesParCnas.TryGetValue(med.CodeCNAS!, out var d)) { med.TarifRef = d.TarifRef; med.IsLocal = d.IsLocal; med.Generic = d.Generic; med.IsMedicament = d.IsMedicament; med.Remboursable = d.Remboursable; }
                else toutResolu = false;
            return toutResolu;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }
}

/// <summary>
/// Holds insulin settings given at initialisation: a flag, a birth date kept as a string, and a set
/// of CNAS codes compared without regard to case.
/// </summary>
public sealed class ContexteInsuline
{
    public bool InsulineDansTraitementSpecifique { get; init; }

    public string? DateNaissance { get; init; }

    public HashSet<string> CodesCnasInsuline { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public ContexteInsuline()
    {
    }

    /// <summary>
    /// Shared default instance with the flag false, no date, and an empty code set.
    /// </summary>
    public static readonly ContexteInsuline Vide = new();
}
