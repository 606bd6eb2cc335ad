/*
 * Answers "stock.getByBarcode". It reads a barcode and optional depot, then looks up stock lines
 * through StockRepository. If nothing is found and the caller asked for zero stock, it retries
 * through LigneEntreeRepository. Each line is copied into a mobile DTO.
 */
using System.Text.Json;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Retourne les lots de stock associés à un code-barres,
/// pour affichage dans l'interface mobile.
/// </summary>
public class StockParCodeBarreHandler : IAgentHandler
{
    private static LigneStockMobileDto Mapper(LigneStockDto l) => new(
        l.Id, l.CodeBarre, l.NomCommercial, l.Lot, l.Expiration,
        l.Qte, l.PrixVente, l.PrixAchat, l.PrixVrac, l.CodeCNAS,
        l.IsVrac, l.NbrUnitesParConditionnement, l.EstPsychotrope,
        l.IsPerime, l.IsProchePeremption, l.JoursAvantPeremption,
        l.DepotSetId, l.IsInventoried);

    public string Methode => "stock.getByBarcode";

    private readonly Func<AppDbContext> _dbFactory;

    public StockParCodeBarreHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Uses web defaults rather than WireJson.Options. A null payload becomes "", which makes
        // Deserialize throw a JsonException, while a JSON null gives the ArgumentException.
        var demande = JsonSerializer.Deserialize<StockRechercheRequest>(
            requete.PayloadJson ?? "",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new ArgumentException("Charge utile absente pour stock.getByBarcode.");

        // Without a depot in the request, the principal depot is searched.
        int depotId = demande.DepotId ?? DepotsCache.PrincipalId;

        var repo = new StockRepository(() => _dbFactory());
        var lots = (await repo.GetLigneEntreeDtoByCodeBarreAsync(demande.CodeBarre, depotId)).ToList();

        // The second lookup runs only when the first found nothing, so results from the two
        // repositories are never mixed.
        if (lots.Count == 0 && demande.InclureStockZero)
        {
            var repoLigneEntree = new LigneEntreeRepository(() => _dbFactory());
            var toutes = await repoLigneEntree.GetLigneEntreeDtoByCodeBarreAsync(demande.CodeBarre, depotId);
            lots.AddRange(toutes);
        }

        return lots.Select(Mapper).ToList();
    }
}
