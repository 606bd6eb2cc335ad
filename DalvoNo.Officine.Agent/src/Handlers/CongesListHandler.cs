/*
 * Handles conges.list. It checks the Read permission on Conges and returns leaves with the newest
 * start date first. The list can be narrowed to one employee and to the year of the start date.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>conges.list — la liste des congés RH filtrée (employé / année).</summary>
public class CongesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public CongesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "conges.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload or a JSON null both become a request with no filters, which lists every
        // leave.
        var demande = !string.IsNullOrEmpty(requete.PayloadJson)
            ? JsonSerializer.Deserialize<CongesListRequest>(requete.PayloadJson, WireJson.Options)
              ?? new CongesListRequest()
            : new CongesListRequest();

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Conges", "Read", ct);
        using var db = _dbFactory();

        var q = db.Conges.AsNoTracking().AsQueryable();
        if (demande.EmployeId is { } employeId) q = q.Where(c => c.EmployeSetId == employeId);
        // Only the start date is compared with the year, so a leave running from 28 December to 3
        // January appears under the earlier year.
        if (demande.Annee is { } annee) q = q.Where(c => c.DateDebut.Year == annee);

        // The projection reads the holder's name through the navigation, so the database joins it
        // in the same query.
        var rows = await q.OrderByDescending(c => c.DateDebut)
            .Select(c => new
            {
                c.Id, c.EmployeSetId, c.EmployeSet.Nom, c.EmployeSet.Prenom,
                c.Type, c.DateDebut, c.DateFin, c.Motif,
            })
            .ToListAsync(ct);

        // The day count is inclusive and computed here from the dates: the 10th to the 12th gives
        // 3.
        return rows.Select(c => new CongeDto(c.Id, c.EmployeSetId, $"{c.Nom} {c.Prenom}".Trim(),
            PersonnelRh.VersType(c.Type), PersonnelRh.LibelleType(c.Type),
            PersonnelRh.VersDateOnly(c.DateDebut), PersonnelRh.VersDateOnly(c.DateFin),
            (c.DateFin.Date - c.DateDebut.Date).Days + 1, c.Motif)).ToList();
    }
}
