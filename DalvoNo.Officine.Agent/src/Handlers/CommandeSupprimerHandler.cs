/*
 * Deletes a supplier order on remote request. The payload is deserialized, the employee's
 * "Supprimer" permission on "CommandesJournal" is checked, and the delete then runs inside the
 * idempotence wrapper, keyed by the request's operation id. Inside it, the order's status is read
 * without tracking, and only Brouillon or Annulee lets the repository delete the order and return
 * its id.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>commande.supprimer</c> — supprime une commande <b>Brouillon</b> ou
/// <b>Annulée</b>, par <c>CommandeRepository.DeleteCommandeAsync</c>.
///
/// Idempotente (<see cref="Idempotence"/>) : un réseau qui lâche après coup et un
/// re-clic sur « réessayer » ne doivent pas provoquer deux suppressions.
/// </summary>
public class CommandeSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public CommandeSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "commande.supprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<SupprimerCommandeRequest>(requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour commande.supprimer.");

        // The permission check sits outside the idempotence delegate, so it runs on every call,
        // including a retry with the same operation id.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CommandesJournal", "Supprimer", ct);

        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
            {
                // The ambient employee is set for the whole delegate and is disposed when the
                // delegate's scope ends.
                using var _ = AmbianceEmploye.Definir((int?)requete.EmployeId);

                using var db = _dbFactory();
                // Projecting to a nullable status makes a missing order come back as null rather
                // than the enum's default value, so the ?? throws only when no row matches.
                var statut = await db.Set<CommandeSet>()
                    .AsNoTracking()
                    .Where(c => c.Id == demande.CommandeId)
                    .Select(c => (CommandeStatut?)c.Statut)
                    .FirstOrDefaultAsync(ct)
                    ?? throw new ErreurMetierException(
                        "commande_introuvable", "Cette commande n'existe plus.");

                // Une commande déjà passée chez le fournisseur ne se supprime pas
                // à distance.
                var supprimable = statut == CommandeStatut.Brouillon || statut == CommandeStatut.Annulee;
                if (!supprimable)
                    throw new ErreurMetierException(
                        "commande_deja_traitee",
                        $"À distance, seule une commande Brouillon ou Annulée se supprime (état : {statut}).");

                // The repository is given a lambda over the same factory rather than the db opened
                // above.
                var depot = new CommandeRepository(() => _dbFactory());
                await depot.DeleteCommandeAsync(demande.CommandeId);

                // The deleted order's id is the result handed back through the idempotence
                // wrapper.
                return demande.CommandeId;
            }, ct);
    }
}
