using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Employes;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>stats.perfEmploye</c>. La fiche de performance d'un employé (KPIs /
/// séries mensuelles / répartition par rayon), via le <b>même</b>
/// <see cref="StatistiquesRepository"/> que la page portail
/// <c>Statistiques → Employés → Fiche d'un employé</c>
/// ( <c>GetKpisEmployeAsync</c> / <c>GetCAEmployeAsync</c> /
/// <c>GetMargeEmployeAsync</c> / <c>GetRepartitionCategorieEmployeAsync</c> +
/// <see cref="FichePerfEmployeSynthese.Construire"/>).
///
/// <para>
/// <c>employeId</c> <c>null</c> ou inconnu → première entrée de la liste
/// (« Admin / non attribué »). Du 1er janvier de l'année en cours jusqu'à
/// aujourd'hui si <c>du</c>/<c>au</c> absents. KPIs sur la période + CA
/// mensuel + marge mensuelle + répartition rayon segmentés sur l'employé +
/// synthèse.
/// </para>
/// </summary>
public class StatsPerfEmployeHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// Id 0 is reserved for the "Admin / non attribué" entry; the synthesis is told the sheet is
    /// unassigned exactly when the chosen id equals this value.
    /// </summary>
    private const int IdNonAttribue = 0;
    private const string NomNonAttribue = "Admin / non attribué";

    public StatsPerfEmployeHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "stats.perfEmploye";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A request without a body falls back to all-null fields: first list entry, from January
        // 1st of the current year to today.
        var req = StatsAgentCommun.Lire(requete, () => new PerfEmployeRequest(null, null, null));

        // Par défaut : [1er janv. de l'année en cours .. today].
        var today = DateTime.Today;
        // Dates are truncated to midnight so both bounds map to whole-day keys; a period from
        // March 5 to March 5 covers that single day.
        var du = (req.Du?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(today.Year, 1, 1)).Date;
        var au = (req.Au?.ToDateTime(TimeOnly.MinValue) ?? today).Date;

        // Liste des employés (« Admin / non attribué » toujours en tête) + choix
        // effectif (employé demandé s'il existe, sinon la première entrée) ;
        // défini AVANT l'ouverture des requêtes asynchrones pour que tous les
        // graphes de la même fiche parlent du même employé.
        var employes = new List<EmployeItem>
        {
            new EmployeItem { Id = IdNonAttribue, Nom = NomNonAttribue }
        };
        // If the employee query fails, the fallback is an empty list, so the sheet still comes out
        // with only the unassigned entry.
        employes.AddRange(await StatsAgentCommun.Sur(async () =>
        {
            await using var c = _dbFactory();
            return await c.Set<EmployeSet>().AsNoTracking().OrderBy(e => e.Nom)
                .Select(e => new EmployeItem
                {
                    Id = e.Id,
                    Nom = ((e.Nom ?? "") + " " + (e.Prenom ?? "")).Trim()
                }).ToListAsync(ct);
        }, new List<EmployeItem>()));

        var demande = req.EmployeId;
        // An unknown or absent id never fails; it silently falls back to index 0, which always
        // exists because the list is seeded before the query.
        var emp = (demande.HasValue ? employes.FirstOrDefault(e => e.Id == demande.Value) : null)
                  ?? employes[0];   // « Admin / non attribué » en tête
        int empId = emp.Id;

        // L'employé (nom + drapeau « non attribué ») → FichePerfEmployeSynthese.
        int duKey = StatistiquesRepository.DateKey(du);
        int auKey = StatistiquesRepository.DateKey(au);
        // Each query opens its own context through the factory, which lets the four run
        // concurrently without sharing one DbContext.
        var repo = new StatistiquesRepository(() => _dbFactory());
        var kpisT = StatsAgentCommun.Sur(() => repo.GetKpisEmployeAsync(duKey, auKey, empId, ct), new DashboardKpis());
        var caT = StatsAgentCommun.Sur(() => repo.GetCAEmployeAsync(duKey, auKey, Granularite.Mois, empId, ct), new SerieResultat());
        var margeT = StatsAgentCommun.Sur(() => repo.GetMargeEmployeAsync(duKey, auKey, Granularite.Mois, empId, ct), new SerieResultat());
        var catsT = StatsAgentCommun.Sur(
            () => repo.GetRepartitionCategorieEmployeAsync(duKey, auKey, empId, ct), new List<RepartitionCategorie>());
        // Each task is wrapped with an empty default, so reading Result after WhenAll yields an
        // empty value where a query failed.
        await Task.WhenAll(kpisT, caT, margeT, catsT);
        var kpis = kpisT.Result;
        // Null point lists become empty lists so the monthly projections below always produce an
        // array.
        var ca = caT.Result.Points ?? new List<SeriePoint>();
        var marge = margeT.Result.Points ?? new List<SeriePoint>();
        var cats = catsT.Result;

        var nom = emp.Nom;
        var nonAttribue = empId == IdNonAttribue;
        var synthese = StatsSyntheseMapper.Construire(() =>
            FichePerfEmployeSynthese.Construire(nom, nonAttribue, kpis, ca, cats, true, DateTime.Today));

        return new PerfEmployeStatsDto(
            Du: DateOnly.FromDateTime(du),
            Au: DateOnly.FromDateTime(au),
            EmployeId: empId,
            EmployeNom: nom.Trim(),
            Employes: employes.Select(e => new PerfEmployeChoixDto(e.Id, (e.Nom ?? "").Trim())).ToList(),
            Kpis: new PerfEmployeKpisDto(kpis.CA, kpis.Marge, kpis.CoutAchat, kpis.Unites, kpis.NbVentes, kpis.NbLignes),
            ChiffreAffairesMensuel: ca.Select(p => new PerfEmployeMoisDto(p.Cle, p.Label, p.Valeur)).ToList(),
            MargeMensuelle: marge.Select(p => new PerfEmployeMoisDto(p.Cle, p.Label, p.Valeur)).ToList(),
            Categories: cats.Select(c => new PerfEmployeCategorieDto(c.Display, c.CA, c.Marge, c.NbVentes, c.Pct)).ToList(),
            Synthese: synthese);
    }
}
