/*
 * Handles conge.supprimer. It reads the payload, checks the Delete permission on Conges, and runs
 * the deletion once per operation id through Idempotence. The deletion loads the leave and
 * computes its annual charge from the stored type and dates. It removes the leave, reports the
 * negated charge on the holder's balance, saves, and returns the deleted id with the holder's
 * refreshed balance.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// conge.supprimer — supprime un congé RH et recrédite le solde de congés de
/// son titulaire, à hauteur de l'imputation annuelle du congé.
/// </summary>
public class CongeSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Services.Idempotence _idempotence;

    public CongeSupprimerHandler(Func<AppDbContext> dbFactory, Services.Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "conge.supprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<SupprimerCongeRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour conge.supprimer.");

        // The permission is checked on every call, including replays, before the idempotence
        // lookup.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Conges", "Delete", ct);

        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, requete.EmployeId is { } c ? (int)c : null,
            () => SupprimerAsync(demande.CongeId, requete.EmployeId, ct), ct);
    }

    private async Task<CongeSupprimeDto> SupprimerAsync(int congeId, long? employeId, CancellationToken ct)
    {
        using var _ = Services.AmbianceEmploye.Definir(employeId is { } e ? (int)e : null);
        using var db = _dbFactory();

        // A missing leave raises a business error rather than returning silently.
        var conge = await db.Conges.FirstOrDefaultAsync(c => c.Id == congeId, ct)
            ?? throw new ErreurMetierException("conge_introuvable", "Ce congé n'existe plus.");

        // The holder and charge are captured before Remove, because the balance update and the
        // returned balance both need them afterwards.
        var titulaire = conge.EmployeSetId;
        var imputation = PersonnelRh.ImputationAnnuelle(conge.Type, conge.DateDebut, conge.DateFin);
        db.Conges.Remove(conge);
        await PersonnelRh.ReporterSoldeAsync(db, titulaire, -imputation, ct);
        await db.SaveChangesAsync(ct);

        // The balance is read after the save, so it includes the credit.
        var solde = await PersonnelRh.SoldeAsync(db, titulaire, ct);
        return new CongeSupprimeDto(congeId, solde);
    }
}
