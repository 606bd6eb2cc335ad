/*
 * Saves an employee record for the "employe.enregistrer" agent method, either creating it when no
 * Id is given or updating an existing one. The payload is deserialized and its names checked, then
 * the Create or Update permission is checked before the write is passed to Idempotence with the
 * operation id, method name and caller id. The write demands ManageSecurity when the role changes
 * or a PIN is sent, and checks that the role exists. It then copies the fields, checks that the
 * PIN is not used by anyone else, saves, and re-reads the role name and granted permissions to
 * build the returned detail DTO.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>employe.enregistrer</c> — création (pas d'<c>Id</c>) ou modification (<c>Id</c> renseigné)
/// d'une fiche du personnel ; renvoie la fiche telle qu'enregistrée. Créer/modifier exigent
/// <c>Employes.Create</c>/<c>Employes.Update</c> ; changer le rôle ou gérer le code PIN exige
/// en plus <c>Employes.ManageSecurity</c>.
/// </summary>
public class EmployeEnregistrerHandler : IAgentHandler
{
    /// <summary>
    /// Each call creates a new context, which EnregistrerAsync disposes through using;
    /// GardePermission receives the factory itself rather than a context.
    /// </summary>
    private readonly Func<DalvoNo.Models.AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public EmployeEnregistrerHandler(Func<DalvoNo.Models.AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "employe.enregistrer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A null PayloadJson becomes an empty string, which JsonSerializer rejects with a
        // JsonException; only a literal JSON null reaches the ArgumentException.
        var demande = System.Text.Json.JsonSerializer.Deserialize<EnregistrerEmployeRequest>(
            requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour employe.enregistrer.");

        if (string.IsNullOrWhiteSpace(demande.Nom) || string.IsNullOrWhiteSpace(demande.Prenom))
        {
            throw new ErreurMetierException("employe_incomplet", "Le nom et le prénom sont obligatoires.");
        }

        // Id null and Id 0 both mean creation, so a payload with Id 0 is checked against Create,
        // not Update.
        var creation = demande.Id is null or 0;
        await GardePermission.ExigerAsync(
            _dbFactory, requete.EmployeId, "Employes", creation ? "Create" : "Update", ct);

        // The permission check runs outside the idempotent block, so it is repeated on every call,
        // including replays of the same OperationId.
        return await _idempotence.ExecuterUneFoisAsync(
            requete.OperationId, Methode, (int?)requete.EmployeId, () => EnregistrerAsync(demande, creation, requete.EmployeId, ct), ct);
    }

    /// <summary>
    /// Écriture, exécutée une seule fois par opération. L'ambiance de l'employé courant couvre
    /// la vérification des droits de sécurité et l'écriture.
    /// </summary>
    private async Task<EmployeDetailDto> EnregistrerAsync(
        EnregistrerEmployeRequest demande, bool creation, long? employeId, CancellationToken ct)
    {
        using var ambiance = DalvoNo.Officine.Agent.Services.AmbianceEmploye.Definir(
            employeId is null ? null : (int?)employeId.Value);

        using var db = _dbFactory();
        var employe = creation
            ? new DalvoNo.Models.EmployeSet { DateCreation = DateTime.Now }
            : await Personnel.ChargerAsync(db, demande.Id!.Value, ct);

        // On creation the new entity has no role, so any non-null RoleId counts as a change and
        // needs ManageSecurity, while a null role with no PIN does not.
        if (demande.RoleId != employe.RoleId || demande.CodePin is not null)
        {
            // Changer le rôle ou gérer un code PIN exige en plus la gestion de la sécurité.
            await GardePermission.ExigerAsync(
                _dbFactory, employeId, "Employes", "ManageSecurity", ct);
        }

        // Le rôle demandé, s'il est fourni, doit exister.
        if (demande.RoleId is int roleId && !await db.Roles.AnyAsync(r => r.Id == roleId, ct))
        {
            // A null RoleId skips this check and clears the employee's role at the assignment
            // below.
            throw new ErreurMetierException("role_introuvable", "Ce rôle n'existe plus — rechargez la liste.");
        }

        // Données de la fiche d'abord, code PIN à part (sensible, posture « absent = inchangé »).
        employe.Nom = demande.Nom.Trim();
        employe.Prenom = demande.Prenom.Trim();
        employe.Sex = Personnel.VersSexType(demande.Sexe);
        // Unlike the other optional fields, the birth date is stored as an empty string rather
        // than null when Nettoyer returns nothing.
        employe.DateNaissance = Personnel.Nettoyer(demande.DateNaissance) ?? string.Empty;
        employe.DateEmbauche = Personnel.VersDateTime(demande.DateEmbauche);
        employe.SalaireDeBase = demande.SalaireDeBase;
        employe.Adresse = Personnel.Nettoyer(demande.Adresse);
        employe.Telephone = Personnel.Nettoyer(demande.Telephone);
        employe.Email = Personnel.Nettoyer(demande.Email);
        employe.NSS = Personnel.Nettoyer(demande.Nss);
        employe.NPI = Personnel.Nettoyer(demande.Npi);
        employe.Observations = Personnel.Nettoyer(demande.Observations);
        employe.Actif = demande.Actif;
        employe.RoleId = demande.RoleId;

        // A null CodePin leaves the stored PIN untouched; a blank or whitespace-only value clears
        // it; anything else is trimmed and checked for uniqueness.
        if (demande.CodePin is not null)
        {
            var pin = demande.CodePin.Trim();
            employe.CodePIN = pin.Length == 0
                ? null
                : await VerifierPinLibreAsync(db, pin, employe.Id, ct);
        }

        if (creation)
        {
            // Only a new entity is added; an update relies on the entity returned by
            // Personnel.ChargerAsync from this same context.
            db.Add(employe);
        }

        await db.SaveChangesAsync(ct);

        // The role name is read after the save, so it reflects the stored RoleId, and it is null
        // when no role is set.
        var nomRole = employe.RoleId is int rid2
            ? await db.Roles.AsNoTracking().Where(r => r.Id == rid2).Select(r => r.Nom).FirstOrDefaultAsync(ct)
            : null;
        // Only rows with Granted set are returned, as a list of permission ids.
        var permissions = await db.EmployeePermissions.AsNoTracking()
            .Where(p => p.UserId == employe.Id && p.Granted)
            .Select(p => p.PermissionId)
            .ToListAsync(ct);

        // The DTO exposes only whether a PIN exists, never the PIN itself.
        var code = new EmployeDetailDto(
            employe.Id, employe.Nom, employe.Prenom, Personnel.VersSexe(employe.Sex), employe.DateNaissance,
            Personnel.VersDateOnly(employe.DateEmbauche), employe.SalaireDeBase, employe.Adresse,
            employe.Telephone, employe.Email, employe.NSS, employe.NPI, employe.Observations, employe.Actif,
            employe.RoleId, nomRole, !string.IsNullOrEmpty(employe.CodePIN), employe.CongesPris,
            employe.ReliquatConges, permissions);
        return code;
    }

    /// <summary>Unicité du PIN entre employés ; retourne le PIN inchangé sinon.</summary>
    private static async Task<string> VerifierPinLibreAsync(
        DalvoNo.Models.AppDbContext db, string pin, int employeId, CancellationToken ct)
    {
        // Excluding employeId lets an employee resubmit their own PIN; on creation the Id at this
        // point is that of the unsaved entity.
        var prisParAutre = await db.Set<DalvoNo.Models.EmployeSet>().AsNoTracking()
            .AnyAsync(e => e.Id != employeId && e.CodePIN == pin, ct);
        if (prisParAutre)
        {
            throw new ErreurMetierException("pin_deja_utilise", "Un autre employé utilise déjà ce code PIN.");
        }

        return pin;
    }
}
