namespace DalvoNo.Officine.Agent.Handlers;

using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

/// <summary><c>services.list</c> : les services de caisse — libellé + prix unitaire, pour que
/// le mobile attache un article libre (scan → prix → article). Lecture seule.</summary>
public class ServicesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;

    public ServicesListHandler(Func<AppDbContext> dbFactory)
    {
        // Each request opens its own short-lived context from this factory, and disposes of it
        // itself.
        this.dbFactory = dbFactory;
    }

    public string Methode => "services.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // La liste a l'air d'une lecture, mais elle nourrit une vente à scanner : elle exige le droit
        // de créer une vente.
        await GardePermission.ExigerAsync(this.dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);

        using var db = this.dbFactory();
        // Every service is returned, with no filter or paging, sorted by name for a stable order
        // on the phone. An empty table gives an empty list, not an error.
        return await db.Set<ServicePharmacieSet>()
            .AsNoTracking()
            .OrderBy(s => s.Nom)
            .Select(s => new ServicePharmacieDto(s.Id, s.Nom, s.Prix))
            .ToListAsync(ct);
    }
}
