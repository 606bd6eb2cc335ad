/*
 * Validates a request to place or update a sale block on either a product or a lot, then checks
 * that the caller is an administrator. It then runs the save through idempotence, keyed on
 * operation id, method name and employee id. The save confirms the target still exists and writes
 * through BlocagesVenteRepository. It then rereads the list and returns the saved row as a DTO
 * built by BlocagesVenteListHandler.Dto.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// blocageVente.enregistrer (mode Serveur) : pose (ou met à jour) un blocage
/// produit ou lot.
/// </summary>
public class BlocageVenteEnregistrerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence) : IAgentHandler
{
    public string Methode => "blocageVente.enregistrer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<BlocageVenteRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour blocageVente.enregistrer.");

        // Exactly one target is required. With both ids null the test is true == true, and with
        // both set it is false == false, so either case is rejected. A null Seuil passes and only
        // a negative one fails.
        if ((demande.ProduitId == null) == (demande.LigneEntreeId == null) ||
            (demande.Seuil is { } s && s < 0))
            throw new ErreurMetierException("blocage_invalide",
                "Un blocage vise un produit OU un lot, avec un seuil positif ou nul.");

        // The permission check runs before the idempotent call, so a refused caller never reaches
        // the save.
        await GardePermission.ExigerAdministrateurAsync(dbFactory, requete.EmployeId, ct);
        return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => EnregistrerAsync(demande, ct), ct);
    }

    private async Task<BlocageVenteDto> EnregistrerAsync(BlocageVenteRequest demande, CancellationToken ct)
    {
        await using (var db = dbFactory())
        {
            // The existence check uses its own context, which is disposed before the repository
            // opens others.
            bool existe = demande.ProduitId is { } prodId
                ? await db.Set<ProduitSet>().AnyAsync(x => x.Id == prodId, ct)
                : await db.Set<LigneEntreeSet>().AnyAsync(x => x.Id == demande.LigneEntreeId, ct);
            if (!existe) throw new ErreurMetierException("lot_introuvable", "Ce produit ou ce lot n'existe plus.");
        }

        var repo = new BlocagesVenteRepository(() => dbFactory());
        int id = await repo.EnregistrerAsync(demande.ProduitId, demande.LigneEntreeId, demande.Seuil, demande.Motif, ct);
        // Relit la ligne enregistrée pour renvoyer Stock/Disponible à jour.
        var lignes = await repo.ListerAsync(ct);
        // First throws if the saved id is missing from the reread list.
        return BlocagesVenteListHandler.Dto(lignes.First(l => l.Id == id));
    }
}
