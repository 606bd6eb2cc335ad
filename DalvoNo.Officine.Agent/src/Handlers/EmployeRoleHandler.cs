using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>employe.role</c> : place une fiche employe dans un rôle de sécurité
/// existant (Gérant, Pharmacien, Caissier…), ou l'en retire. Réservé aux porteurs de
/// « Gérer la sécurité ». Ne touche JAMAIS aux attributions propres de la fiche
/// (cf. <c>employe.exceptions</c> pour cela).
/// </summary>
public class EmployeRoleHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public EmployeRoleHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "employe.role";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A missing payload is deserialized from an empty string, which System.Text.Json rejects
        // with a JsonException; a literal "null" payload reaches the ArgumentException instead.
        var demande = System.Text.Json.JsonSerializer.Deserialize<DefinirRoleEmployeRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour employe.role.");

        // The permission check runs before the idempotence wrapper, so a caller without the
        // security right is refused even when replaying an operation id.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId,
            "Employes", "ManageSecurity", ct);

        // The operation id, method and caller key the run-once record, so a replay returns the
        // stored result instead of assigning the role again.
        return await _idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
            () => DefinirAsync(demande, requete.EmployeId, ct), ct);
    }

    private async Task<EmployeResumeDto> DefinirAsync(
        DefinirRoleEmployeRequest demande, long? employeId, CancellationToken ct)
    {
        // The ambient employee is set before the context is created, for the whole unit of work.
        using var ambiance = AmbianceEmploye.Definir((int?)employeId);
        using var db = _dbFactory();

        var employe = await Personnel.ChargerAsync(db, demande.EmployeId, ct);

        // --- Rôle ------------------------------------------------------------
        // Le rôle existe-t-il ? Un rôle supprimé ou périmé doit être refusé CLAIREMENT
        // (« rôle introuvable, rechargez »), pas écrit tel quel en base.
        if (demande.RoleId is { } roleId)
        {
            // A role id that no longer exists is refused as a business error instead of being
            // written as a dangling reference.
            var roleExiste = await db.Roles.AnyAsync(r => r.Id == roleId, ct);
            if (!roleExiste)
                throw new ErreurMetierException("role_introuvable",
                    "Ce rôle n'existe plus — rechargez la liste.");
        }
        // `RoleId == null` (« Retirer les rôles ») retire les droits APPORTÉS PAR CE rôle
        // seulement — les droits propres de la fiche sont intacts.
        employe.RoleId = demande.RoleId;

        // Saved before the summary is built, so the returned fields reflect what is stored.
        await db.SaveChangesAsync(ct);

        // The role name is read back only when a role was assigned; a null role id gives a null
        // name.
        string? nomRole = demande.RoleId is { } id
            ? await db.Roles
                .AsNoTracking()
                .Where(r => r.Id == id)
                .Select(r => r.Nom)
                .FirstOrDefaultAsync(ct)
            : null;

        return new EmployeResumeDto(
            employe.Id,
            employe.Nom,
            employe.Prenom,
            employe.Telephone,
            employe.Email,
            Personnel.VersDateOnly(employe.DateEmbauche),
            employe.SalaireDeBase,
            employe.Actif,
            employe.RoleId,
            nomRole,
            !string.IsNullOrEmpty(employe.CodePIN),
            await db.EmployeePermissions.CountAsync(p => p.UserId == employe.Id, ct));
    }
}
