/*
 * Two agent handlers for products in shortage. The first reads the current shortages from
 * CommandeRepository and adds each last supplier's name, fetched in a single query. The second
 * checks the Update permission on CentraleCommandes and then marks products as ordered inside an
 * idempotent block keyed on the operation id. Each call builds a new repository from the injected
 * context factory.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Besoins courants (<see cref="CommandeRepository.GetManquantsInstancesAsync"/>) repricés en suggéré,
/// enrichis du nom du dernier fournisseur. Lecture seule.
/// </summary>
public class BesoinsManquantsHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public BesoinsManquantsHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "besoins.manquants";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload, or one that deserializes to null, falls back to a request with false,
        // so this method accepts a call without a payload.
        var b = !string.IsNullOrWhiteSpace(requete.PayloadJson)
            ? JsonSerializer.Deserialize<BesoinsManquantsRequest>(requete.PayloadJson, WireJson.Options) ?? new BesoinsManquantsRequest(false)
            : new BesoinsManquantsRequest(false);

        var repo = new CommandeRepository(() => _dbFactory());
        var manquants = await repo.GetManquantsInstancesAsync(b.Commandes);
        // Only shortages that have a last supplier contribute ids, so a list where none has one
        // never reaches the database lookup.
        var noms = await NomsFournisseursAsync(
            manquants.Where(m => m.DernierFournisseurId.HasValue).Select(m => m.DernierFournisseurId!.Value), ct);

        // The supplier name is null when the shortage has no supplier id or the id has no row in
        // FournisseurSet. All other fields are copied as they are.
        return manquants.Select(m => new BesoinManquantDto(
            ProduitId: m.ProduitId,
            NomProduit: m.NomProduit,
            QteManquante: m.QteManquante,
            NombreInstances: m.NombreInstances,
            QteSuggere: m.QteSuggere,
            PrixAchat: m.PrixAchat,
            DernierFournisseurId: m.DernierFournisseurId,
            DernierFournisseurNom: m.DernierFournisseurId is { } fid && noms.TryGetValue(fid, out var nom) ? nom : null,
            EstCommande: m.EstCommande,
            DateCommande: m.DateCommande,
            PremiereInstanceId: m.PremiereInstanceId)).ToList();
    }

    private async Task<Dictionary<Guid, string>> NomsFournisseursAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        // The ids are deduplicated so that the Contains filter gets each supplier only once, even
        // when many shortages share a supplier.
        var distincts = ids.Distinct().ToList();
        // With no ids, the method returns an empty dictionary and no context is opened.
        if (distincts.Count == 0) return new Dictionary<Guid, string>();
        // This uses its own short-lived context, disposed when the method returns, separate from
        // the one the repository uses.
        using var db = _dbFactory();
        return await db.Set<FournisseurSet>().AsNoTracking()
            .Where(f => distincts.Contains(f.Id))
            .ToDictionaryAsync(f => f.Id, f => f.Nom, ct);
    }
}

/// <summary>
/// Marque <c>EstCommande</c> sur les instances des produits indiqués et propage aux générations enfants.
/// </summary>
public class BesoinMarquerCommandeHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;
    public BesoinMarquerCommandeHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    { _dbFactory = dbFactory; _idempotence = idempotence; }

    public string Methode => "besoin.marquerCommande";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<BesoinMarquerCommandeRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour besoin.marquerCommande.");

        // The permission check runs before the idempotent block, so an employee without Update on
        // CentraleCommandes gets an error before any write is attempted.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CentraleCommandes", "Update", ct);

        // The operation id and method name identify the one-time execution. The employee id,
        // narrowed to int, is passed along, or null when absent.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode,
            requete.EmployeId.HasValue ? (int)requete.EmployeId.Value : null, async () =>
        {
            // The employee is set as ambient for the duration of the write, and the using scope
            // ends it when the lambda returns.
            using var _ = AmbianceEmploye.Definir(requete.EmployeId.HasValue ? (int)requete.EmployeId.Value : null);
            var repo = new CommandeRepository(() => _dbFactory());
            await repo.MarquerManquantsCommandesAsync(demande.ProduitId, demande.Commande);
            // The request itself is returned as the result of the operation.
            return demande;
        }, ct);
    }
}
