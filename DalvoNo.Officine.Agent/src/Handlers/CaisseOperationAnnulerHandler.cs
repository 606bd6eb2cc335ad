/*
 * Cancels a cash operation at a mobile employee's request. It deserializes the payload, checks the
 * Annuler right on JournalOperationsCaisse, then reads the operation in one query, along with
 * whether its session is still open and whether it already has cancellations.
 * AnnulationOperationCaisse uses those three values to decide whether to refuse, and builds the
 * reversing entry, which is saved in a second, separate context. Save failures that mean a closed
 * session or a duplicate cancellation become business errors.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Commande <c>caisse.operationAnnuler</c> : l'employé mobile annule une
/// opération de caisse en contrepassant le mouvement d'origine. Autorisation
/// <c>JournalOperationsCaisse.Annuler</c>, garde session clôturée et refus d'une
/// double annulation. Le mobile ne reçoit que le résultat.
/// </summary>
public class CaisseOperationAnnulerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public CaisseOperationAnnulerHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "caisse.operationAnnuler";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that deserializes to null raises ArgumentException before any permission check
        // runs.
        var req = JsonSerializer.Deserialize<AnnulerOperationCaisseRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour caisse.operationAnnuler.");

        // Contrôle des droits avant tout traitement.
        await GardePermission.ExigerAsync(
            _dbFactory, requete.EmployeId, resource: "JournalOperationsCaisse", action: "Annuler", ct);

        // The ambiance stays set until the method returns, so it covers both the read and the save
        // below; a null EmployeId is passed as null.
        using var ambiance = AmbianceEmploye.Definir(
            requete.EmployeId is null ? null : (int)requete.EmployeId.Value);

        // These are declared outside the block so their values outlive the read context disposed
        // at its end.
        OperationCaisseSet? operation;
        bool sessionOuverte;
        bool dejaAnnulee;
        {
            using var db = _dbFactory();
            var ligne = await db.Set<OperationCaisseSet>().AsNoTracking()
                .Where(o => o.Id == req.OperationId)
                .Select(o => new
                {
                    Operation = o,
                    SessionOuverte = o.SessionSet.DateCloture == null,
                    DejaAnnulee = o.Annulations.Any()
                })
                .FirstOrDefaultAsync(ct);
            // An unknown id leaves the operation null and both flags false, and
            // PourquoiNonAnnulable receives exactly that.
            operation = ligne?.Operation;
            sessionOuverte = ligne?.SessionOuverte ?? false;
            dejaAnnulee = ligne?.DejaAnnulee ?? false;
        }
        // This check uses values read earlier, so a cancellation made meanwhile from another
        // station is only caught at save time by EstDoubleAnnulation.
        var refus = AnnulationOperationCaisse.PourquoiNonAnnulable(operation, sessionOuverte, dejaAnnulee);
        if (refus is not null)
            throw new ErreurMetierException("operation_non_annulable", refus);
        var contrepassation = AnnulationOperationCaisse.Contrepassation(operation!, req.Raison);

        try
        {
            // A fresh context tracks only the reversing entry, since the read used AsNoTracking in
            // a context already disposed.
            using var db = _dbFactory();
            await db.AddAsync(contrepassation, ct);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (SessionCloseeGuard.EstRefusSessionCloturee(ex, out var message))
        {
            throw new ErreurMetierException("caisse_cloturee", message!);
        }
        catch (Exception ex) when (EstDoubleAnnulation(ex))
        {
            // index unique : cette opération vient d'être annulée depuis un autre poste.
            throw new ErreurMetierException("operation_non_annulable", "Cette opération vient d'être annulée depuis un autre poste.");
        }

        // The warning is computed from the session state read before the save.
        return new AnnulationOperationCaisseDto(
            contrepassation.Id,
            AnnulationOperationCaisse.Avertissement(operation!, sessionOuverte));
    }

    /// <summary>Deux annulations simultanées d'un même mouvement (violation de
    /// l'index unique défini en base).</summary>
    private static bool EstDoubleAnnulation(Exception ex)
    {
        // The inner exception chain is walked because the PostgreSQL error may sit below wrapping
        // exceptions; 23505 is the unique violation code.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is PostgresException pg
                && pg.SqlState == "23505"
                && pg.ConstraintName == "IX_OperationCaisseSet_OperationAnnuleeId")
                return true;
        }
        return false;
    }
}
