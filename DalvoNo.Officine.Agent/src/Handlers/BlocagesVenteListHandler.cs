/*
 * Lists sale blocks from BlocagesVenteRepository, optionally narrowed in memory by a search text,
 * and maps each row to a DTO. The static Dto mapping is also used by the save handler.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// blocagesVente.list (mode Serveur) : les régimes actifs, avec stock disponible,
/// filtrés au besoin par produit, code-barre ou lot.
/// </summary>
public class BlocagesVenteListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "blocagesVente.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null, blank or JSON null payload yields a request with no search, so every listed row
        // is returned.
        var demande = !string.IsNullOrWhiteSpace(requete.PayloadJson)
            ? JsonSerializer.Deserialize<BlocagesVenteListRequest>(requete.PayloadJson, WireJson.Options)
                ?? new BlocagesVenteListRequest(null)
            : new BlocagesVenteListRequest(null);

        var repo = new BlocagesVenteRepository(() => dbFactory());
        var lignes = await repo.ListerAsync(ct);

        // Surrounding spaces are trimmed, so a search made only of spaces applies no filter.
        var recherche = demande.Recherche?.Trim();
        if (!string.IsNullOrEmpty(recherche))
            lignes = [.. lignes.Where(l => (l.Produit ?? "").Contains(recherche, StringComparison.CurrentCultureIgnoreCase)
                || (l.CodeBarre ?? "").Contains(recherche, StringComparison.OrdinalIgnoreCase)
                || (l.Lot ?? "").Contains(recherche, StringComparison.OrdinalIgnoreCase))];

        return lignes.Select(Dto).ToList();
    }

    /// <summary>
    /// A null product name becomes an empty string.
    /// </summary>
    internal static BlocageVenteDto Dto(BlocageVenteLigne l) => new(l.Id, l.SurLot, l.ProduitId,
        l.Produit ?? "", l.LigneEntreeId, l.CodeBarre, l.Lot, l.Seuil, l.Stock, l.Disponible,
        l.Motif, l.CreeLe, l.ModifieLe);
}
