/*
 * Loads the principal depot's medicine lots, then the CHIFA tariff records for their codes, and
 * passes both to ProduitsTueursMajoration.Calculer on a worker thread. A failed read becomes a
 * ChargementTueurs carrying a message, while cancellation is rethrown to the caller.
 */
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.CHIFA.Majoration;

/// <summary>
/// Charge le stock et le référentiel CHIFA, puis calcule la vue.
/// </summary>
public class ProduitsTueursMajorationService
{
    private readonly LigneEntreeRepository _ligneEntreeRepository;
    private readonly ChifaMedicamentRepository _chifaMedicamentRepository;

    public ProduitsTueursMajorationService(LigneEntreeRepository ligneEntreeRepository, ChifaMedicamentRepository chifaMedicamentRepository)
    {
        _ligneEntreeRepository = ligneEntreeRepository ?? throw new ArgumentNullException(nameof(ligneEntreeRepository));
        _chifaMedicamentRepository = chifaMedicamentRepository ?? throw new ArgumentNullException(nameof(chifaMedicamentRepository));
    }

    /// <summary>Stock + référentiel chargés séparément : <see cref="ProduitsTueursMajoration"/> rapproche, il ne lit rien.</summary>
    public async Task<ChargementTueurs> ChargerAsync(IEnumerable<string>? codesAuPanier = null, CancellationToken ct = default)
    {
        List<LotStockTarifaire> lots;
        try
        {
            lots = await _ligneEntreeRepository.GetLotsMedicamentsEnStockAsync(DalvoNo.Modules.Configurations.Depots.DepotsCache.PrincipalId, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ChargementTueurs.EnEchec("Stock illisible : " + ex.GetBaseException().Message); }

        // An empty stock gives an empty result with no error, and the CHIFA base is not queried.
        if (lots.Count == 0)
            return ChargementTueurs.Aucun();

        // Référentiel = la section CHIFA, lue séparément du stock.
        Dictionary<string, FicheChifaTarifaire> fiches;
        try
        {
            fiches = await _chifaMedicamentRepository.GetFichesTarifairesAsync(lots.Select(l => l.CodeCnas), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ChargementTueurs.EnEchec("Base CHIFA injoignable — les tarifs de référence ne peuvent pas être lus (" + ex.GetBaseException().Message + ")."); }

        // The basket is copied to a list once, so the caller's sequence is not enumerated on the
        // worker thread.
        var panier = codesAuPanier?.ToList();
        // The token only stops the task from starting; Calculer never checks it. Lots expiring
        // before today are dropped.
        var tueurs = await Task.Run(() => ProduitsTueursMajoration.Calculer(lots, fiches, panier, DateTime.Today), ct);
        // The CHIFA records read are returned alongside the result.
        return new ChargementTueurs(tueurs, null, fiches);
    }
}
