/*
 * Handles the "commande.statut" agent method, which moves a supplier order to sent, received or
 * cancelled. The requested mobile status picks both the permission action checked on
 * "CommandesJournal" and the current statuses the move is allowed from. Inside an Idempotence call
 * keyed by OperationId, TransitionnerAsync reads the current status and rejects a missing order or
 * a wrong source status. It then writes the new status through CommandeRepository and reloads the
 * order so it can return a CommandeDto.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Transition d'une commande (envoi, réception, annulation). L'autorité est
/// l'agent : le statut courant et la transition attendue sont vérifiés ici
/// avant l'écriture. Repasser une commande en brouillon ne se fait qu'au poste.
/// </summary>
public class CommandeStatutHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public CommandeStatutHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "commande.statut";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<CommandeStatutRequest>(requete.PayloadJson ?? "", DalvoNo.Portal.Contracts.WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour commande.statut.");

        // Allowed moves: Envoyee only from Brouillon, Recue only from Envoyee, and Annulee from
        // either Brouillon or Envoyee. Any other requested status, such as a return to draft, is
        // refused before the permission check.
        var (action, sourcesValides) = demande.Statut switch
        {
            StatutCommandeMobile.Envoyee => ("Envoyer", new[] { CommandeStatut.Brouillon }),
            StatutCommandeMobile.Recue => ("Recevoir", new[] { CommandeStatut.Envoyee }),
            StatutCommandeMobile.Annulee => ("Annuler", new[] { CommandeStatut.Brouillon, CommandeStatut.Envoyee }),
            _ => throw new ErreurMetierException("commande_deja_traitee",
                "Repasser une commande en brouillon ne se fait qu'au poste."),
        };
        // The action name comes from the switch above, so the switch must run first.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "CommandesJournal", action, ct, true);

        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => TransitionnerAsync(demande, sourcesValides, requete.EmployeId, ct), ct);
    }

    private async Task<CommandeDto> TransitionnerAsync(
        CommandeStatutRequest demande, CommandeStatut[] sourcesValides, long? employeId, CancellationToken ct)
    {
        using var _ = AmbianceEmploye.Definir((int?)employeId);
        using var db = _dbFactory();
        // Projecting to a nullable status makes a missing row come back as null rather than the
        // enum's default value, which sends it to "commande_introuvable".
        var statutCourant = await db.Set<CommandeSet>().AsNoTracking()
            .Where(c => c.Id == demande.CommandeId)
            .Select(c => (CommandeStatut?)c.Statut)
            .FirstOrDefaultAsync(ct)
            ?? throw new ErreurMetierException("commande_introuvable", "Cette commande n'existe plus.");
        // Example: a request for Recue on an order that is still Brouillon gets sources {Envoyee},
        // so it fails here with "commande_deja_traitee" and nothing is written.
        if (!sourcesValides.Contains(statutCourant))
            throw new ErreurMetierException(
                "commande_deja_traitee",
                $"Transition impossible : la commande est déjà « {statutCourant} ».");

        var repo = new CommandeRepository(() => _dbFactory());
        await repo.SetCommandeStatutAsync(demande.CommandeId, CentraleMappage.VersStatutPoste(demande.Statut));
        // All orders are loaded with no filters and this one is picked out; First throws if it is
        // no longer in the list. The status is mapped with CommandesListHandler.Mapper so the
        // result has the same shape as the list endpoint.
        var entree = (await repo.GetCommandesAsync(null, null, null, null, ct)).First(c => c.Id == demande.CommandeId);
        return new CommandeDto(entree.Id, entree.Date, entree.FournisseurId, entree.FournisseurNom,
            CommandesListHandler.Mapper(entree.Statut), entree.TotalLignes, entree.TotalQte,
            entree.TotalMontant, entree.Observation, entree.Employe);
    }
}
