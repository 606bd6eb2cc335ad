/*
 * Answers "jourTravail.supprimer" by deleting one work-day row from the local database. The
 * payload is parsed before the EmploiDuTemps Delete permission check. The deletion then runs
 * through Idempotence.ExecuterUneFoisAsync, keyed by the operation id, the method name and the
 * employee id.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

public class JourTravailSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public JourTravailSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "jourTravail.supprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = JsonSerializer.Deserialize<SupprimerJourTravailRequest>(
                          requete.PayloadJson ?? "", WireJson.Options)
                      ?? throw new ArgumentException("Charge utile absente pour jourTravail.supprimer.");
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "EmploiDuTemps", "Delete", ct);

        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => SupprimerAsync(demande.JourTravailId, requete.EmployeId, ct), ct);
    }

    private async Task<JourTravailSupprimeDto> SupprimerAsync(int jourId, long? employeId, CancellationToken ct)
    {
        // The employee id is set as ambient context for as long as the deletion runs and is
        // released when the method exits.
        using var _ = AmbianceEmploye.Definir((int?)employeId);
        using var db = _dbFactory();
        // A row that is already gone yields the jour_travail_introuvable business error, not a
        // silent success.
        var jour = await db.JoursTravail.FirstOrDefaultAsync(j => j.Id == jourId, ct)
                   ?? throw new ErreurMetierException("jour_travail_introuvable", "Cette journée de travail n'existe plus.");
        db.JoursTravail.Remove(jour);
        await db.SaveChangesAsync(ct);
        return new JourTravailSupprimeDto(jourId);
    }
}
