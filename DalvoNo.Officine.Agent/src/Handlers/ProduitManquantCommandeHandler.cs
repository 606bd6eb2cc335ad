using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Marquer / démarquer un produit manquant comme <b>commandé</b>. La mise à jour est faite sous
/// l'ambiance de l'<b>employé authentifié</b>, et n'est exécutée qu'une fois par opération
/// (<see cref="Idempotence.ExecuterUneFoisAsync" />).
/// </summary>
public class ProduitManquantCommandeHandler : IAgentHandler
{
    private const string Ressource = "Instances";

    private Func<AppDbContext> _dbFactory;

    private Idempotence _idempotence;

    public ProduitManquantCommandeHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    /// <inheritdoc />
    public string Methode => "produitManquant.commande";

    /// <inheritdoc />
    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null or empty payload throws before the permission check, so a malformed request never
        // reaches the database.
        var demande = JsonSerializer.Deserialize<MarquerProduitManquantRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour produitManquant.commande.");
        // Permission is checked on every call, including replays, so a replayed operation still
        // needs "Update" on "Instances" at the time it arrives.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, Ressource, "Update", ct, false);

        // The lambda captures the already parsed request; a replay with the same operation id
        // returns the first result and does not redo the update.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => MarquerAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<ProduitManquantMarqueDto> MarquerAsync(
        MarquerProduitManquantRequest demande, long? employeId, CancellationToken ct)
    {
        // Ambiance de l'employé authentifié pour tout ce que pose cette requête.
        using var ambiance = AmbianceEmploye.Definir((int?)employeId);
        // A fresh context per execution; it is disposed before the ambiance is cleared, since
        // disposal runs in reverse declaration order.
        using var db = _dbFactory();
        var manquant = await db.Set<ProduitsManquantsSet>()
            .FirstOrDefaultAsync(p => p.Id == demande.ProduitManquantId, ct)
            ?? throw new ErreurMetierException(
                "produit_manquant_introuvable",
                "Ce produit manquant n'est plus dans l'instance — rechargez la fiche.");

        // Setting the same state again still rewrites the date, so marking twice moves the order
        // date to the later call.
        manquant.EstCommande = demande.EstCommande;
        // Dater la commande, effacer la date au retrait.
        manquant.DateCommande = demande.EstCommande ? DateTime.Now : null;
        await db.SaveChangesAsync(ct);

        return new ProduitManquantMarqueDto(manquant.Id, manquant.EstCommande, manquant.DateCommande);
    }
}
