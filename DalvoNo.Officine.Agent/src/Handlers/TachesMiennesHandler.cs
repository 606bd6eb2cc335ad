using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Taches;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <para xml:space="preserve">« taches.miennes » -- PORTAIL SEULEMENT. Marque aussi les tâches « lue »,
/// pour qu'elles partent du carnet du poste.</para>
/// </summary>
public class TachesMiennesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public TachesMiennesHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "taches.miennes";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The activation guard runs first, so a disabled or excluded module returns its message
        // before any data is read.
        await TachesDistance.ExigerActivesAsync(_dbFactory, ct);
        var acteur = await TachesDistance.ActeurAsync(_dbFactory, requete.EmployeId, ct);
        // For the titulaire the employee id is null and the list is whatever MesTachesAsync
        // returns for no employee.
        var taches = await new TachesLectures(_dbFactory).MesTachesAsync(acteur.EmployeId, ct);

        if (acteur.EmployeId is { } emp)
            try
            {
                // Tasks still to be taken are left out, so only tasks already held are marked as
                // read.
                await new TachesService(_dbFactory).MarquerVuesAsync(
                    taches.Where(t => !t.APrendre).Select(t => t.Id).ToList(), emp);
            }
            catch
            {
                // L'accusé de lecture n'est pas la réponse : la tâche n'existe plus ou s'est refermée --
                // la liste part quand même (comportement du poste).
            }

        string? prenom = null;
        if (acteur.EmployeId is { } e)
        {
            using var db = _dbFactory();
            // A missing employee leaves prenom null, and the briefing is built without a first
            // name.
            prenom = await db.Set<EmployeSet>().AsNoTracking().Where(x => x.Id == e)
                             .Select(x => x.Prenom).FirstOrDefaultAsync(ct);
        }
        // The briefing is built with the server's local time and suggererDebut set to true for every
        // caller, employee or not.
        var briefing = CompteRenduTaches.Briefing(prenom, taches, DateTime.Now, suggererDebut: true);
        return new MesTachesDto(briefing, taches.Select(TachesDistance.Dto).ToList());
    }
}
