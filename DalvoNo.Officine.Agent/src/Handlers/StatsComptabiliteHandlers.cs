/*
 * Shared helpers plus three agent handlers for accounting, general-ledger and data-quality
 * statistics. The accounting and ledger handlers read a period from the payload, defaulting to the
 * current month up to today. They derive repository date keys and an exclusive timestamp upper
 * bound, then run their queries through Sur so that a failing query yields an empty fallback. Each
 * handler then builds a synthesis and a flat DTO. The controls handler ignores the payload and the
 * period entirely.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Statistiques.Comptabilite;
using DalvoNo.Modules.Statistiques.Controles;
using DalvoNo.Modules.Statistiques.GrandLivre;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Helpers partagés des handlers Statistiques : période demandée, bornes
/// horaires et exécution tolérante aux échecs.</summary>
internal static class StatsHandlerOutils
{
    /// <summary>Période concrète lue dans le filtre (défaut : mois en cours).</summary>
    public static (DateTime du, DateTime au) Periode(StatsPeriodeRequest req)
    {
        // Defaults are the first day of the current month and today. On the 15th, for example,
        // that gives the 1st to the 15th. Both bounds are truncated to midnight, and nothing
        // checks that du precedes au.
        var aujourdhui = DateTime.Today;
        var du = (req.Du?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(aujourdhui.Year, aujourdhui.Month, 1)).Date;
        var au = (req.Au?.ToDateTime(TimeOnly.MinValue) ?? aujourdhui).Date;
        return (du, au);
    }

    /// <summary>Marque une date locale de bornage comme non spécifiée (heure
    /// « murale »), sans conversion de fuseau.</summary>
    public static DateTime HeureMurale(DateTime local)
        => DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

    /// <summary>Exécute une requête et renvoie la valeur de repli en cas d'échec,
    /// pour qu'une portion en erreur n'invalide pas les autres.</summary>
    public static async Task<T> Sur<T>(Func<Task<T>> f, T repli)
    {
        // The bare catch also swallows an OperationCanceledException raised through ct, so a
        // cancelled query returns the fallback instead of propagating.
        try { return await f(); } catch { return repli; }
    }

    /// <summary>Désérialisation tolérante : un payload absent donne la période
    /// par défaut.</summary>
    public static StatsPeriodeRequest Lire(AgentRequest requete)
        => string.IsNullOrWhiteSpace(requete.PayloadJson)
           ? new StatsPeriodeRequest(null, null)
           : JsonSerializer.Deserialize<StatsPeriodeRequest>(requete.PayloadJson, WireJson.Options)
             ?? new StatsPeriodeRequest(null, null);
}

/// <summary>Comptabilité : déclaration de TVA, journal d'achats et registre des
/// timbres sur une période.</summary>
public class StatsComptabiliteHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsComptabiliteHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "stats.comptabilite";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The payload goes through Lire first, so a missing or null body still produces the
        // default period.
        var (du, au) = StatsHandlerOutils.Periode(StatsHandlerOutils.Lire(requete));
        var duKey = ComptabiliteRepository.DateKey(du);
        var auKey = ComptabiliteRepository.DateKey(au);
        var duUtc = StatsHandlerOutils.HeureMurale(du);
        // Adding one day turns the inclusive end date into an exclusive timestamp bound, so the
        // whole last day is covered. An end on the 31st becomes midnight on the next month's 1st.
        // The date keys, by contrast, use du and au directly.
        var auUtcExclusive = StatsHandlerOutils.HeureMurale(au.AddDays(1));
        var repo = new ComptabiliteRepository(_dbFactory);
        // All three queries start before the WhenAll, so they run concurrently. The TVA fallback
        // pairs an empty header with no bands.
        var tvaT = StatsHandlerOutils.Sur(() => repo.GetDeclarationTvaAsync(duKey, auKey, ct),
                          (new DeclarationTva(), new List<BandeTva>()));
        var journalT = StatsHandlerOutils.Sur(() => repo.GetJournalAchatsAsync(duKey, auKey, ct), new List<JournalAchatLigne>());
        var timbresT = StatsHandlerOutils.Sur(() => repo.GetRegistreTimbresAsync(duUtc, auUtcExclusive, ct), new RegistreTimbre());
        await Task.WhenAll(tvaT, journalT, timbresT);

        // After WhenAll, each .Result is already complete. A failed query shows up here as its
        // fallback value.
        var (entete, bandes) = tvaT.Result;
        var journal = journalT.Result;
        var timbres = timbresT.Result;
        var synthese = StatsSyntheseMapper.Construire(() => ComptabiliteSynthese.Construire(entete, bandes, timbres, journal, du, au, DateTime.Today));
        // Only the last 200 journal lines are sent, taken in the order the repository returned
        // them, while journal.Count reports the full length. With 350 lines, 200 are listed and
        // the count reads 350.
        return new ComptabiliteStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            entete.Collectee, entete.Deductible,
            bandes.Select(b => new BandeTvaDto(b.Libelle, b.Taux, b.BaseHt, b.Tva)).ToList(),
            journal.TakeLast(200).Select(j => new JournalAchatLigneDto(
                j.EntreeId, j.Date, j.Fournisseur, j.Nif, j.Ht, j.Tva, j.Ttc, j.EstAvoir)).ToList(),
            journal.Count, timbres.NbFactures, timbres.MontantTtcEspeces, timbres.MontantTimbres,
            synthese);
    }
}

/// <summary>Comptabilité : grand livre / balance des comptes de la période.</summary>
public class StatsGrandLivreHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsGrandLivreHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "stats.grandLivre";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // This uses the same period defaults and the same exclusive next-midnight bound as the TVA
        // handler.
        var (du, au) = StatsHandlerOutils.Periode(StatsHandlerOutils.Lire(requete));
        var duKey = GrandLivreRepository.DateKey(du);
        var auKey = GrandLivreRepository.DateKey(au);
        var repo = new GrandLivreRepository(_dbFactory);
        var duUtc = StatsHandlerOutils.HeureMurale(du);
        var auUtcExclusive = StatsHandlerOutils.HeureMurale(au.AddDays(1));
        // A single query is awaited directly. Its fallback is an empty line list with default
        // totals, so the synthesis and the DTO are still built when the balance query fails.
        var (lignes, totaux) = await StatsHandlerOutils.Sur(() => repo.GetBalanceAsync(duKey, auKey, duUtc, auUtcExclusive),
                                            (new List<LigneBalance>(), new BalanceTotaux()));
        var synthese = StatsSyntheseMapper.Construire(() => GrandLivreSynthese.Construire(lignes, totaux, du, au));
        return new GrandLivreStatsDto(
            DateOnly.FromDateTime(du), DateOnly.FromDateTime(au),
            lignes.Select(l => new LigneBalanceDto(l.Compte, l.Libelle, l.Debit, l.Credit, l.EstSoldeTiers)).ToList(),
            totaux.TotalDebit, totaux.TotalCredit, synthese);
    }
}

/// <summary>Contrôles qualité : anomalies et complétude des données. Chaque partie
/// se replie indépendamment en cas d'échec.</summary>
public class StatsControlesHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public StatsControlesHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "stats.controles";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The request is never read, so any period sent in the payload has no effect on these
        // checks.
        var repo = new ControlesRepository(_dbFactory);
        var anomaliesT = StatsHandlerOutils.Sur(() => repo.GetAnomaliesAsync(ct), new List<Anomalie>());
        var completudeT = StatsHandlerOutils.Sur(() => repo.GetCompletudeAsync(ct), new Completude());
        // Anomalies and completeness are queried concurrently. Either one can fall back on its own
        // without affecting the other.
        await Task.WhenAll(anomaliesT, completudeT);
        var completude = completudeT.Result;
        // Today's date is handed to the synthesis alongside both results, including any fallback
        // values.
        var synthese = StatsSyntheseMapper.Construire(() => ControlesSynthese.Construire(anomaliesT.Result, completude, DateTime.Today));
        return new ControlesStatsDto(
            anomaliesT.Result.Select(a => new AnomalieDto(a.Type, a.Description, a.Compte, a.Montant, a.Gravite)).ToList(),
            completude.PremiereVente, completude.DerniereVente, completude.NbJoursAvecVentes,
            completude.NbProduitsNonClasses, completude.NbVentesSansEmploye, completude.NbSessionsNonCloturees,
            synthese);
    }
}
