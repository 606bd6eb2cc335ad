/*
 * Serves mobile PIN security. "security.pinLogin" checks the PIN first against the officine's
 * admin PIN and then against active employees. On a match it returns an EmployeContexteDto with
 * the employee's granted permissions, loaded through AgentSecurityService. "security.pinRequis"
 * asks PinEmploye whether a PIN is needed and, when it is not, returns the admin context directly.
 * Any blank or unmatched PIN ends in AgentPermissionException "pin_invalide".
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>Connexion par PIN côté mobile : le PIN admin de l'officine donne un contexte
    /// administrateur, sinon retrouve l'employé actif dont le PIN correspond, puis ses
    /// permissions accordées.</summary>
    public class SecurityHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> _dbFactory;

        public SecurityHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

        public string Methode => "security.pinLogin";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            var demande = JsonSerializer.Deserialize<PinLoginRequest>(requete.PayloadJson ?? "", WireJson.Options)
                          ?? throw new ArgumentException("Charge utile absente pour security.pinLogin.");
            // A blank PIN is rejected before any database access, so it can never match an empty
            // stored PIN.
            if (string.IsNullOrWhiteSpace(demande.Pin)) throw new AgentPermissionException("pin_invalide");
            using var ctx = _dbFactory();

            // PIN admin de l'officine, sinon PIN d'un employé actif.
            var pinAdmin = await ctx.Officines.AsNoTracking().Select(o => o.AdminPin).FirstOrDefaultAsync(ct);
            // Only the first Officines row's AdminPin is read. A null or empty admin PIN never
            // matches. The admin context has no id, the name "Admin", no role, the admin flag set
            // and no permission list.
            if (!string.IsNullOrEmpty(pinAdmin) && pinAdmin == demande.Pin)
                return new EmployeContexteDto(null, "Admin", null, true, Array.Empty<PermissionMobileDto>());

            // Only employees with Actif true are searched. If several share a PIN, FirstOrDefault
            // returns one of them. Role is null when the employee has no role.
            var info = await ctx.Set<EmployeSet>().AsNoTracking()
                .Where(e => e.CodePIN == demande.Pin && e.Actif == true)
                .Select(e => new { Id = e.Id, Nom = e.Nom, Prenom = e.Prenom,
                                   Role = e.Role != null ? e.Role.Nom : null })
                .FirstOrDefaultAsync(ct);
            // An unknown PIN gets the same error code as a blank one, so the two cases look
            // identical to the caller.
            if (info is null) throw new AgentPermissionException("pin_invalide");

            // Permissions are loaded through the factory rather than the context opened above.
            // Only Granted entries are kept, as resource/action pairs.
            var entries = await AgentSecurityService.ChargerPermissionsAsync(_dbFactory, info.Id, ct);
            var perms = entries.Where(p => p.Granted)
                .Select(p => new PermissionMobileDto(p.Resource, p.Action)).ToList();
            // Trim removes the stray space when Prenom is empty, e.g. Nom "X" with Prenom "" gives
            // "X".
            return new EmployeContexteDto(info.Id, $"{info.Nom} {info.Prenom}".Trim(),
                info.Role, false, perms);
        }
    }

    /// <summary>Indique si une connexion par PIN est requise côté mobile ; sinon renvoie
    /// directement un contexte administrateur.</summary>
    public class PinRequisHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> _dbFactory;

        public PinRequisHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

        public string Methode => "security.pinRequis";

        public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            var requis = await PinEmploye.EstRequisAsync(_dbFactory, ct);
            // When a PIN is required no context is returned. Otherwise the same admin context as
            // for the admin PIN is returned without any PIN check.
            return new PinRequisResponse(requis, requis
                ? null
                : new EmployeContexteDto(null, "Admin", null, true, Array.Empty<PermissionMobileDto>()));
        }
    }
}
