using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace DalvoNo.Modules.Statistiques.Tresorerie;

/// <summary>Accès données du suivi de trésorerie (lecture seule, une requête de synthèse par section).</summary>
public class TresorerieRepository
{
    private readonly Func<AppDbContext> _factory;

    public TresorerieRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>KPI sur la période [duUtc, auUtcExclusive[ : encaissements, part TPE, sorties, crédit accordé et écarts de caisse.</summary>
    public async Task<TresorerieKpis> GetKpisAsync(DateTime duUtc, DateTime auUtcExclusive, CancellationToken ct = default)
    {
        // Each call creates its own context, which is disposed when the method returns.
        using var ctx = _factory();

        // 1) Opérations de caisse de la période : type, client, total et part réglée par TPE.
        var ops = await ctx.Set<OperationCaisseSet>()
            .AsNoTracking()
            .Where(o => o.Date >= duUtc && o.Date < auUtcExclusive)
            .Select(o => new { o.TypeOperationCaisse, o.ClientSetId, Total = o.Montant, Tpe = o.MontantTPE })
            .ToListAsync(ct);

        // Totals are computed in memory from the single query above, so each filter runs over the
        // same snapshot of operations.
        var encEntrees = ops
            .Where(o => o.TypeOperationCaisse == TypeOperationCaisse.Entree)
            .Sum(o => o.Total);
        var encTpe = ops
            .Where(o => o.TypeOperationCaisse == TypeOperationCaisse.Entree)
            .Sum(o => o.Tpe);
        // A type-1 operation with a client is credit given, not cash out (OperationCaisseCash).
        var sorties = ops
            .Where(o => o.TypeOperationCaisse == TypeOperationCaisse.Sortie && OperationCaisseCash.EstMouvementDeCaisse(o.ClientSetId, o.TypeOperationCaisse))
            .Sum(o => o.Total);
        var credit = ops
            .Where(o => !OperationCaisseCash.EstMouvementDeCaisse(o.ClientSetId, o.TypeOperationCaisse))
            .Sum(o => o.Total);

        // 2) Écarts de caisse : une différence par session clôturée sur la période
        var ecarts = await ctx.Set<SessionSet>()
            .AsNoTracking()
            .Where(
                s => s.DateCloture != null && s.DateCloture >= duUtc && s.DateCloture < auUtcExclusive)
            .Select(s => s.MontantDifference)
            .ToListAsync(ct);

        // Shortages are reported as a positive amount. For differences -5, 3 and -2, manquants is
        // 7, excedents is 3 and ecartNet is -4.
        var manquants = ecarts.Where(e => e < 0).Sum(e => -e);
        var excedents = ecarts.Where(e => e > 0).Sum();
        var ecartNet = ecarts.Sum();

        // NbSessions counts sessions closed in the range, including those with a zero difference.
        return new TresorerieKpis
        {
            NbSessions = ecarts.Count,
            Encaissements = encEntrees,
            EncaissementsTpe = encTpe,
            Decaissements = sorties,
            CreditAccorde = credit,
            Manquants = manquants,
            Excedents = excedents,
            EcartTotal = ecartNet
        };
    }

    /// <summary>Tableau des écarts de caisse : liste des sessions clôturées sur la période (date, vendeur, poste, fond, théorique, réel compté, écart).</summary>
    public async Task<List<EcartSession>> GetEcartsSessionAsync(
        DateTime duUtc,
        DateTime auUtcExclusive,
        CancellationToken ct = default)
    {
        using var ctx = _factory();

        var sessions = await ctx.Set<SessionSet>()
            .AsNoTracking()
            .Where(
                s => s.DateCloture != null && s.DateCloture >= duUtc && s.DateCloture < auUtcExclusive)
            .OrderByDescending(s => s.DateCloture)
            .Select(
                s => new
                {
                    s.DateCloture,
                    Employe = s.EmployeSetIdCloture ?? s.EmployeSetIdOuverture,
                    s.PosteSetId,
                    s.FondCaisse,
                    s.MontantTheorique,
                    s.MontantCloture,
                    s.MontantDifference
                })
            .ToListAsync(ct);

        // All names are resolved in one query, and the ids are de-duplicated beforehand.
        var noms = await NomsEmployesAsync(ctx, sessions.Select(s => (int?)s.Employe), ct);

        // SansComptage flags sessions closed with a counted amount of 0 while a non-zero amount
        // was expected.
        return sessions.Select(s => new EcartSession
        {
            Date = ToLocal(s.DateCloture).ToString("dd/MM/yyyy HH:mm"),
            Employe = NomEmploye(noms, s.Employe != 0 ? s.Employe : null),
            Poste = s.PosteSetId,
            Fond = s.FondCaisse,
            Theorique = s.MontantTheorique,
            Reel = s.MontantCloture,
            Ecart = s.MontantDifference,
            SansComptage = s.MontantCloture == 0 && s.MontantTheorique != 0
        }).ToList();
    }

    /// <summary>Récapitulatif des écarts par caissier : nombre de sessions clôturées et Σ des différences sur la période.</summary>
    public async Task<List<EcartEmploye>> GetEcartsEmployeAsync(
        DateTime duUtc,
        DateTime auUtcExclusive,
        CancellationToken ct = default)
    {
        using var ctx = _factory();

        // Groupés côté SQL, puis résolution des noms des vendeurs en une requête.
        var employes = await ctx.Set<SessionSet>()
            .AsNoTracking()
            .Where(
                s => s.DateCloture != null && s.DateCloture >= duUtc && s.DateCloture < auUtcExclusive)
            .GroupBy(s => (int?)(s.EmployeSetIdCloture ?? s.EmployeSetIdOuverture))
            .Select(g => new { EmployeId = g.Key, Ecart = g.Sum(s => s.MontantDifference), Nb = g.Count() })
            .ToListAsync(ct);

        var noms = await NomsEmployesAsync(ctx, employes.Select(r => r.EmployeId), ct);

        // Ascending order by total difference puts the largest shortages first.
        return employes
            .OrderBy(r => r.Ecart)
            .Select(
                r => new EcartEmploye
                {
                    Employe = NomEmploye(noms, r.EmployeId),
                    NbSessions = r.Nb,
                    EcartTotal = r.Ecart
                }).ToList();
    }

    /// <summary>Résout id→nom (nom + prénom) des employés cités, en une requête.</summary>
    private static async Task<Dictionary<int, string>> NomsEmployesAsync(AppDbContext ctx, IEnumerable<int?> ids, CancellationToken ct)
    {
        var list = ids.Where(i => i is not null)
            .Select(i => i!.Value)
            .Distinct()
            .ToList();
        // With no ids, the database query is skipped and an empty map is returned, so every caller
        // can look up names without checking.
        if (list.Count == 0)
        {
            return new Dictionary<int, string>();
        }

        return await ctx.Set<EmployeSet>()
            .AsNoTracking()
            .Where(e => list.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => (e.Nom + " " + e.Prenom).Trim(), ct);
    }

    /// <summary>
    /// A null id gets the admin label; an id with no entry or a blank name falls back to "Employé
    /// #id".
    /// </summary>
    private static string NomEmploye(Dictionary<int, string> noms, int? id) => id is null
        ? "Admin / non attribué"
        : noms.TryGetValue(id.Value, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n
            : $"Employé #{id}";

    /// <summary>Date de la session, ou DateTime.MinValue si elle est absente.</summary>
    private static DateTime ToLocal(DateTime? date) => date ?? DateTime.MinValue;
}
