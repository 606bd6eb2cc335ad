using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Décrit un lot (nom du produit, numéro de lot, prix de vente) à partir de sa ligne d'entrée.
/// </summary>
internal static class LotContexte
{
    /// <summary>
    /// Read-only lookup that gives the product name, batch number and sale price used in the
    /// adjustment result.
    /// </summary>
    public static async Task<(string Nom, string Lot, decimal PrixVente)> DecrireAsync(
        Func<AppDbContext> dbFactory, int ligneEntreeId, CancellationToken ct)
    {
        await using var db = dbFactory();
        var ligne = await db.Set<LigneEntreeSet>().AsNoTracking()
            .Where(l => l.Id == ligneEntreeId)
            .Select(l => new
            {
                NomCommercial = l.Produit.NomCommercial,
                l.Lot,
                l.PrixVente
            })
            .FirstOrDefaultAsync(ct);
        // A batch deleted since the workstation loaded it becomes a business error rather than a
        // null result.
        return ligne is null
            ? throw new ErreurMetierException("lot_introuvable", "Ce lot n'existe plus.")
            : (ligne.NomCommercial, ligne.Lot, ligne.PrixVente);
    }
}

/// <summary>
/// Ajuste la quantité d'un lot depuis le poste fixe — même dépôt et même contrôle de plage que
/// l'écran Lots. Idempotent via l'identifiant d'opération. La permission « Lots / Ajuster » est
/// contrôlée pour l'employé de la requête.
/// </summary>
public class LotAjusterQteHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Services.Idempotence _idempotence;

    public LotAjusterQteHandler(Func<AppDbContext> dbFactory, Services.Idempotence idempotence)
        => (_dbFactory, _idempotence) = (dbFactory, idempotence);

    public string Methode => "lot.ajusterQte";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<AjusterQteLotRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour lot.ajusterQte.");
        // The reason is checked before permission and idempotence, so an operation without one is
        // never recorded.
        if (string.IsNullOrWhiteSpace(demande.Motif))
        {
            throw new ErreurMetierException("motif_requis", "Un motif est obligatoire pour ajuster un lot.");
        }
        // Permission is checked on every call, including replays of an operation already done.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Lots", "Ajuster", ct);
        // The operation id makes a retried request return the first result instead of adjusting
        // the stock twice.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => AjusterAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<AjustementLotResultatDto> AjusterAsync(AjusterQteLotRequest demande, long? employeId, CancellationToken ct)
    {
        // Même dépôt et même contrôle de plage que l'écran Lots.
        var depotId = demande.DepotId ?? DalvoNo.Modules.Configurations.Depots.DepotsCache.PrincipalId;
        // The batch is described before the change, so a missing batch fails before any stock is
        // touched.
        var (nom, lot, prixVente) = await LotContexte.DecrireAsync(_dbFactory, demande.LigneEntreeId, ct);
        // The employee context applies only inside this block, so the adjustment made by the
        // repository runs under the requesting employee.
        using (Services.AmbianceEmploye.Definir(employeId is null ? null : (int)employeId.Value))
        {
            var repo = new DalvoNo.Modules.Produits.Lots.AjustementStockRepository(() => _dbFactory());
            var r = await Executer.TraduireRefusAsync(
                () => repo.AjusterQteAsync(demande.LigneEntreeId, depotId, demande.QteCible, demande.Motif.Trim()));
            // The value change is the delta times the sale price, for example -3 units at 12.50
            // gives -37.50.
            return new AjustementLotResultatDto(
                demande.LigneEntreeId, nom, lot, r.QteAvant, r.QteApres, r.Delta,
                r.Delta * prixVente);
        }
    }
}
