using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>fichesPaie.list</c> — liste les fiches de paie, plus récentes d'abord, filtrables par employé ou
/// période. Le nom de l'employé est projeté au niveau du SQL : la SELECT ne lit que les colonnes
/// utiles, sans nav des entités lourdes.
/// </summary>
public class FichesPaieListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;

    public FichesPaieListHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;

    public string Methode => "fichesPaie.list";

    public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload and a JSON literal null both become a request with every filter null,
        // which lists every payslip.
        FichesPaieListRequest demande = string.IsNullOrEmpty(requete.PayloadJson)
            ? new FichesPaieListRequest(null, null, null)
            : JsonSerializer.Deserialize<FichesPaieListRequest>(requete.PayloadJson, WireJson.Options)
                ?? new FichesPaieListRequest(null, null, null);

        // The permission check runs before a context is opened, so a refused caller never reaches
        // the query.
        await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, "FichesPaie", "Read", ct);
        await using AppDbContext db = dbFactory();

        IQueryable<FichePaieSet> requeteSql = db.FichesPaie.AsNoTracking().AsQueryable();
        // Each filter is added only when set; null means no restriction on that field, and they
        // combine with AND.
        if (demande.EmployeId is int employeId)
        {
            requeteSql = requeteSql.Where(f => f.EmployeSetId == employeId);
        }
        if (demande.Annee is int annee)
        {
            requeteSql = requeteSql.Where(f => f.Annee == annee);
        }
        if (demande.Mois is int mois)
        {
            requeteSql = requeteSql.Where(f => f.Mois == mois);
        }

        // La liste ne veut pas les montants de détail — elle montre juste l'essentiel (période + net),
        // d'où la projection scalaire compacte côté base au lieu d'un Select en mémoire sur entités.
        var resume = await requeteSql
            .OrderByDescending(f => f.Annee)
            .ThenByDescending(f => f.Mois)
            .Select(f => new
            {
                f.Id,
                f.EmployeSetId,
                f.EmployeSet!.Nom,
                f.EmployeSet!.Prenom,
                f.Mois,
                f.Annee,
                f.SalaireDeBase,
                f.SalaireBrut,
                f.RetenueSS,
                f.SalaireNet,
            })
            .ToListAsync(ct);

        // The name is joined after the query; Trim drops the space left when the first or last
        // name is empty.
        return resume.Select(f => new FichePaieResumeDto(
            f.Id, f.EmployeSetId, (f.Nom + " " + f.Prenom).Trim(), f.Mois, f.Annee,
            f.SalaireDeBase, f.SalaireBrut, f.RetenueSS, f.SalaireNet)).ToList();
    }
}
