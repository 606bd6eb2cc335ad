using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Sortie de faux-stock (casse / obsolescence non cassante) depuis le portail
/// mobile. Façade fine : la garde + le dépôt principal + la mutation atomique
/// vivent dans <see cref="AjustementStockRepository.SortirFauxStockAsync"/>
/// — aucune duplication de la logique d'ajustement de stock ici.
/// </summary>
public class LotFauxStockHandler(
    Func<AppDbContext> dbFactory,
    Idempotence idempotence) : IAgentHandler
{
    public string Methode => "lot.fauxStock";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload is deserialized from an empty string and fails there rather than
        // yielding a default request.
        FauxStockLotRequest demande = JsonSerializer.Deserialize<FauxStockLotRequest>(
            requete.PayloadJson ?? "", WireJson.Options) ?? throw new ArgumentException(
            "Charge utile absente pour lot.fauxStock.");

        // Rejected before any database access; a motif of only spaces counts as missing, and the
        // stored motif is trimmed.
        if (string.IsNullOrWhiteSpace(demande.Motif))
        {
            throw new ErreurMetierException(
                "motif_requis", "Un motif est obligatoire pour sortir un faux stock.");
        }

        // Checked before the idempotent call, so a refused employee never records an operation and
        // a retry after a granted permission still runs.
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "Lots", "FauxStock", ct);

        // The operation id makes a replayed request return the first result instead of removing
        // the stock a second time.
        return await idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, (int?)requete.EmployeId,
            () => SortirAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<AjustementLotResultatDto> SortirAsync(
        FauxStockLotRequest demande, long? employeId, CancellationToken ct)
    {
        // Non fourni (tablette non mise à jour entre-temps) ⇒
        // dépôt principal.
        int depotId = demande.DepotId ?? DepotsCache.PrincipalId;

        (string nom, string lot, decimal prixVente) =
            await LotContexte.DecrireAsync(dbFactory, demande.LigneEntreeId, ct);

        // La garde de périmètre résout l'employé via
        // AmbianceEmploye (AsyncLocal). La poignée
        // n'a pas d'ambiance HTTP — on pose l'id dérivé du token de la
        // requête pour l'appel d'écriture (identité issue du token,
        // jamais d'un corps de requête).
        using (AmbianceEmploye.Definir((int?)employeId))
        {
            // The repository gets a factory rather than one context, so it opens its own contexts
            // for the atomic write instead of sharing one with LotContexte.
            AjustementStockRepository repo = new(() => dbFactory());
            ResultatAjustementStock resultat = await Executer.TraduireRefusAsync(
                () => repo.SortirFauxStockAsync(
                    demande.LigneEntreeId, depotId, demande.QteASortir,
                    demande.Motif.Trim()));

            // Value removed is the stock delta times the lot's sale price, e.g. a delta of 3 at
            // 4.50 gives 13.50.
            return new AjustementLotResultatDto(
                demande.LigneEntreeId, nom, lot,
                resultat.QteAvant, resultat.QteApres, resultat.Delta,
                resultat.Delta * prixVente);
        }
    }
}
