using Microsoft.EntityFrameworkCore;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>employe.supprimer</c> — suppression définitive d'une fiche du personnel ; le message de
/// retour distingue la vraie suppression de la désactivation de secours (historique de travail).
/// </summary>
public class EmployeSupprimerHandler : IAgentHandler
{
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public EmployeSupprimerHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "employe.supprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = System.Text.Json.JsonSerializer.Deserialize<SupprimerEmployeRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour employe.supprimer.");

        // Only the caller's Delete right is checked; the target is the employee given in the
        // payload.
        await GardePermission.ExigerAsync(
            _dbFactory, requete.EmployeId, "Employes", "Delete", ct);

        // The delete or fallback result is produced once per OperationId, so a replay does not
        // attempt the delete again.
        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, (int?)requete.EmployeId,
            () => SupprimerAsync(demande.EmployeId, requete.EmployeId, ct), ct);
    }

    /// <summary>
    /// Suppression définitive avec ses droits ; si l'enregistrement échoue (historique qui pointe
    /// encore sur l'employé), repli sur une désactivation avec retrait du code PIN, renvoyée
    /// comme résultat.
    /// </summary>
    private async Task<EmployeSupprimeDto> SupprimerAsync(int cible, long? employeId, CancellationToken ct)
    {
        using var ambiance = DalvoNo.Officine.Agent.Services.AmbianceEmploye.Definir(
            employeId is null ? null : (int?)employeId.Value);

        // This context is disposed before the fallback, so the failed removals it still tracks
        // cannot be saved again with the deactivation.
        using (var db = _dbFactory())
        {
            var employe = await Personnel.ChargerAsync(db, cible, ct);

            // Les droits de l'employé sont supprimés avec sa fiche.
            var droits = await db.EmployeePermissions.Where(p => p.UserId == cible).ToListAsync(ct);
            // Permissions and the employee row are removed in one SaveChanges, so a failure
            // removes neither of them.
            db.EmployeePermissions.RemoveRange(droits);
            db.Remove(employe);
            try
            {
                await db.SaveChangesAsync(ct);
                return new EmployeSupprimeDto(cible, Desactive: false, Message: null);
            }
            catch (DbUpdateException)
            {
                // Des données pointent encore sur cet employé : repli sur la désactivation.
            }
        }

        // The fallback uses a fresh context and reloads the employee, so it only updates Actif and
        // CodePIN and keeps the permissions.
        using var db2 = _dbFactory();
        var employe2 = await Personnel.ChargerAsync(db2, cible, ct);
        employe2.Actif = false;
        // The PIN is cleared so that the deactivated employee can no longer use it, and so that
        // another employee can take it.
        employe2.CodePIN = null;
        await db2.SaveChangesAsync(ct);
        return new EmployeSupprimeDto(
            cible, Desactive: true,
            Message: "Cet employé a un historique de travail dans l'officine : il ne peut pas être supprimé " +
                     "sans effacer l'auteur de ces opérations. Il a été désactivé et son code PIN retiré.");
    }
}
