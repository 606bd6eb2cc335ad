/*
 * Serves the "employe.detail" agent request: it reads the payload, requires the caller to hold
 * Read on Employes, then loads the requested employee with its role and granted permission IDs
 * into one DTO. Each call opens its own context from the factory and disposes it on return.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Fiche détaillée d'un employé pour la fenêtre d'édition. Lecture seule, donc gardée par la
/// permission de lecture sur les employés.
/// Retourne aussi les permissions accordées à l'employé.
/// </summary>
public class EmployeDetailHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public EmployeDetailHandler(Func<AppDbContext> dbFactory) => this._dbFactory = dbFactory;

    public string Methode => "employe.detail";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload of the JSON literal null deserializes to null and raises the
        // ArgumentException.
        var demande = JsonSerializer.Deserialize<EmployeDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? throw new ArgumentException("Charge utile absente pour employe.detail.");

        // The permission check runs before any lookup, so an unauthorized caller cannot learn
        // whether the ID exists.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Employes", "Read", ct);

        using var db = _dbFactory();
        // Role is included so Role?.Nom can be read; an unknown ID becomes a business error with
        // code employe_introuvable.
        var employe = await db.Set<EmployeSet>().AsNoTracking()
            .Include(e => e.Role)
            .FirstOrDefaultAsync(e => e.Id == demande.EmployeId, ct)
            ?? throw new ErreurMetierException("employe_introuvable", "Cet employé n'existe plus dans la base de l'officine.");

        // Rows with Granted false are skipped.
        var permissions = await db.EmployeePermissions.AsNoTracking()
            .Where(p => p.UserId == employe.Id && p.Granted)
            .Select(p => p.PermissionId)
            .ToListAsync(ct);

        // Only whether a PIN exists is exposed, never the PIN itself.
        return new EmployeDetailDto(
            employe.Id, employe.Nom, employe.Prenom, Personnel.VersSexe(employe.Sex),
            employe.DateNaissance, Personnel.VersDateOnly(employe.DateEmbauche), employe.SalaireDeBase,
            employe.Adresse, employe.Telephone, employe.Email, employe.NSS, employe.NPI,
            employe.Observations, employe.Actif, employe.RoleId, employe.Role?.Nom,
            !string.IsNullOrEmpty(employe.CodePIN),
            employe.CongesPris, employe.ReliquatConges, permissions);
    }
}
