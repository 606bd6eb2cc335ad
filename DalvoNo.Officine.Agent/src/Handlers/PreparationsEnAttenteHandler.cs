/*
 * Returns the unpaid compounded preparations for the agent method "preparations.enAttente", newest
 * first, once the caller passes the permission check. The query first projects each preparation to
 * an anonymous shape inside the database. That shape is then turned into PreparationEnAttenteDto
 * in memory, where ingredient product names and service names are merged into a single list.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Lecture seule : liste les preparations officine encore impayees (non encaissees),
/// recentes d'abord.
/// </summary>
public class PreparationsEnAttenteHandler : IAgentHandler
{
    /// <summary>
    /// Each call creates its own context from this factory and disposes it when the call ends.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;

    public PreparationsEnAttenteHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "preparations.enAttente";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission check comes before the context is opened, so the query only runs after
        // it.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "JournalVentes", "Create", ct);
        using var db = _dbFactory();
        var rows = await db.Set<Preparation>()
            .AsNoTracking()
            .Where(p => !p.EstEncaissee)
            .OrderByDescending(p => p.Date)
            .Select(p => new
            {
                p.Id,
                p.FormeGaleniqueFinale,
                p.CodeBarre,
                p.Expiration,
                p.TotalNet,
                Patient = p.ClientSet != null
                    ? p.ClientSet.Nom + " " + p.ClientSet.Prenom
                    : null,
                Ingredients = p.LigneSortieSets.Select(l => l.LigneEntreesSet.Produit!.NomCommercial).ToList(),
                Services = p.LigneServices.Select(s => s.Nom).ToList()
            })
            .ToListAsync(ct);

        // A default Expiration is sent as null rather than as a minimal date. Ingredients come
        // before services, so ["A","B"] and ["C"] give ["A","B","C"].
        return rows.Select(p => new PreparationEnAttenteDto(
            p.Id,
            $"{p.FormeGaleniqueFinale}",
            p.CodeBarre,
            p.Expiration == default ? null : p.Expiration,
            p.Patient,
            p.TotalNet,
            p.Ingredients.Concat(p.Services).ToArray())).ToList();
    }
}
