using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.ComparaisonMois;

/// <summary>
/// Comparaison d'un même mois, d'année en année — alimente le rapport
/// historique (performance de l'entité de vente et de ses fournisseurs sur
/// un mois donné, année après année).
///
/// Lectures en lecture seule, contre <c>app_stats_aggregates</c> :
///   - <c>agg_ventes_jour</c> pour le CA / coût / marge / volumes ;
///   - <c>agg_ventes_fournisseur_jour</c> via <see cref="VentesParFournisseur"/>
///     pour ventiler par fournisseur.
/// </summary>
public class ComparaisonMoisRepository
{
    private readonly Func<AppDbContext> _factory;

    public ComparaisonMoisRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>
    /// CA / coût / marge / volumes du mois sélectionné, pour chaque année de
    /// l'intervalle (une ligne par année, triées de la plus ancienne à la plus
    /// récente).
    /// </summary>
    public async Task<List<ComparaisonAnnee>> GetComparaisonAsync(
        int mois, int anneeMin, int anneeMax,
        CancellationToken ct = default)
    {
        using var ctx = _factory();

        // DateKey is read as yyyymmdd, so 2023, month 3 gives 20230301; day 31 is the upper bound
        // for every month and is harmless for shorter ones since only existing day keys match.
        int borneBasse = anneeMin * 10000 + mois * 100 + 1;
        int borneHaute = anneeMax * 10000 + mois * 100 + 31;

        // The range alone also spans the other months of the in-between years (20220301..20240331
        // includes all of 2023), so the month filter on (DateKey / 100) % 100 is what keeps only
        // the selected month.
        var agg = await ctx.AggVentesJours.AsNoTracking()
            .Where(r => r.DateKey >= borneBasse && r.DateKey <= borneHaute)
            .Where(r => (r.DateKey / 100) % 100 == mois)
            .GroupBy(r => new { Annee = r.DateKey / 10000, Canal = r.Canal, r.CategorieProduit })
            .Select(g => new
            {
                g.Key.Annee,
                g.Key.Canal,
                g.Key.CategorieProduit,
                CA = g.Sum(x => x.CA),
                CoutAchat = g.Sum(x => x.CoutAchat),
                Unites = g.Sum(x => x.Unites),
                NbLignes = g.Sum(x => x.NbLignes)
            })
            .ToListAsync(ct);

        // Compteurs détaillés hors-agrégat. Nbre de jours actifs = nombre de
        // jours distincts saisis ; nbre de ventes = nombre de ventes distinctes.
        var joursParAnnee = (await ctx.AggVentesJours.AsNoTracking()
            .Where(r => r.DateKey >= borneBasse && r.DateKey <= borneHaute)
            .Where(r => (r.DateKey / 100) % 100 == mois)
            .Select(r => new { Annee = r.DateKey / 10000, r.DateKey })
            .Distinct()
            .GroupBy(x => x.Annee)
            .Select(g => new { Annee = g.Key, Jours = g.Count() })
            .ToListAsync(ct))
            .ToDictionary(x => x.Annee, x => x.Jours);

        var ticketsParAnnee = (await ctx.FaitVentes.AsNoTracking()
            .Where(r => r.DateKey >= borneBasse && r.DateKey <= borneHaute)
            .Where(r => (r.DateKey / 100) % 100 == mois)
            .Select(r => new { Annee = r.DateKey / 10000, r.SortieId })
            .Distinct()
            .GroupBy(x => x.Annee)
            .Select(g => new { Annee = g.Key, Nb = g.Count() })
            .ToListAsync(ct))
            .ToDictionary(x => x.Annee, x => x.Nb);

        // Years with no aggregate row produce no line at all, even if tickets exist for them; the
        // counters are looked up by year and fall back to 0.
        var resultats = agg
            .GroupBy(r => r.Annee)
            .Select(g =>
            {
                int annee = g.Key;
                return new ComparaisonAnnee
                {
                    Annee = annee,
                    Libelle = $"{MoisFr[mois - 1]} {annee}",
                    CA = g.Sum(x => x.CA),
                    CoutAchat = g.Sum(x => x.CoutAchat),
                    Unites = g.Sum(x => x.Unites),
                    NbLignes = g.Sum(x => x.NbLignes),
                    NbJoursActifs = joursParAnnee.TryGetValue(annee, out var jours) ? jours : 0,
                    NbVentes = ticketsParAnnee.TryGetValue(annee, out var ventes) ? ventes : 0,
                    CaLibre = g.Where(x => x.Canal == "Libre").Sum(x => x.CA),
                    CaChifa = g.Where(x => x.Canal == "Chifa").Sum(x => x.CA),
                    CaPreparation = g.Where(x => x.Canal == "Preparation").Sum(x => x.CA),
                    CaMedicament = g.Where(x => x.CategorieProduit == "Medicament").Sum(x => x.CA),
                    CaParapharmacie = g.Where(x => x.CategorieProduit == "Parapharmacie").Sum(x => x.CA),
                    CaIngredient = g.Where(x => x.CategorieProduit == "Ingredient").Sum(x => x.CA),
                };
            })
            .OrderBy(l => l.Annee)
            .ToList();

        // Needs the lines sorted by year: each line is compared to the one just before it, which
        // may be more than one year back when a year is missing.
        RemplirEvolutions(resultats);
        return resultats;
    }

    /// <summary>
    /// Instances en attente du mois sélectionné, pour les années données.
    /// </summary>
    public Task<InstancesEnAttenteCa> GetInstancesEnAttenteAsync(
        int mois, IReadOnlyList<int> annees, CancellationToken ct = default)
        => InstancesEnAttenteCa.LireMoisAsync(_factory, mois, annees, ct);

    /// <summary>
    /// Unités vendues du mois sélectionné, année par année.
    /// </summary>
    public Task<UgVendues> GetUgVenduesAsync(
        int mois, IReadOnlyList<int> annees, CancellationToken ct = default)
        => UgVendues.LireMoisAsync(_factory, mois, annees, ct);

    /// <summary>
    /// Ventilation du CA du mois sélectionné par fournisseur, une colonne par
    /// année de l'intervalle. Triés du plus gros au plus petit (sur la dernière
    /// année). Les fournisseurs au-delà de <paramref name="top"/> sont regroupés
    /// sous « Autres fournisseurs ».
    /// </summary>
    public async Task<List<ComparaisonFournisseur>> GetFournisseursAsync(
        int mois, IReadOnlyList<int> annees, int top = 12, CancellationToken ct = default)
    {
        if (annees == null || annees.Count == 0) return new List<ComparaisonFournisseur>();

        // Bounds come from the smallest and largest requested year, so intermediate years not in
        // annees are still read but get no column.
        var ordre = annees.OrderBy(a => a).ToList();
        int debut = ordre[0] * 10000 + mois * 100 + 1;
        int fin = ordre[^1] * 10000 + mois * 100 + 31;

        var ventes = await VentesParFournisseur.LireParMoisAsync(_factory, debut, fin, ct, mois);

        // Matrice fournisseur × année.
        var labos = ventes
            .GroupBy(v => v.FournisseurId)
            .Select(g => (Fournisseur: g.First().Fournisseur,
                          ParAnnee: g.GroupBy(v => v.Annee)
                                     .ToDictionary(a => a.Key, a => a.Sum(v => v.CA))))
            .OrderByDescending(f => f.ParAnnee.TryGetValue(ordre[^1], out var v) ? v : 0m)
            .ThenByDescending(f => f.ParAnnee.Values.Sum())
            .ToList();

        // With top = 12 and 20 suppliers, 12 are shown and the other 8 are summed per year into
        // one "Autres fournisseurs (8)" line placed last, whatever its size.
        var visibles = labos.Take(top).ToList();
        var reste = labos.Skip(top).ToList();
        if (reste.Count > 0)
        {
            visibles.Add(($"Autres fournisseurs ({reste.Count})", ordre.ToDictionary(
                a => a, a => reste.Sum(r => r.ParAnnee.TryGetValue(a, out var v) ? v : 0m))));
        }

        return visibles.Select(f =>
        {
            var cellules = ordre.Select(a => new ComparaisonFournisseurCellule
            {
                Annee = a,
                CA = f.ParAnnee.TryGetValue(a, out var v) ? v : 0m
            }).ToList();
            return new ComparaisonFournisseur
            {
                Fournisseur = f.Fournisseur,
                Cellules = cellules,
                Evolution = cellules.Count >= 2
                    ? Variation(cellules[^2].CA, cellules[^1].CA) : null
            };
        }).ToList();
    }

    private static void RemplirEvolutions(List<ComparaisonAnnee> lignes)
    {
        // The first line keeps its Evolution values unset because it has no predecessor.
        for (int i = 1; i < lignes.Count; i++)
        {
            var avant = lignes[i - 1];
            var apres = lignes[i];
            apres.EvolutionCa = Variation(avant.CA, apres.CA);
            apres.EvolutionMarge = Variation(avant.Marge, apres.Marge);
            apres.EvolutionNbVentes = Variation(avant.NbVentes, apres.NbVentes);
            apres.EvolutionPanier = Variation(avant.PanierMoyen, apres.PanierMoyen);
        }
    }

    /// <summary>
    /// Returns null when the base is zero instead of dividing by zero. Dividing by |avant| keeps
    /// the sign meaning "went up": from -100 to -50 gives +50 %.
    /// </summary>
    private static double? Variation(decimal avant, decimal apres)
        => avant == 0 ? null : (double)((apres - avant) / Math.Abs(avant)) * 100.0;

    /// <summary>
    /// Toutes les années ayant un jour de vente, décroissant.
    /// Fonction AUTONOME, par ligne de <c>agg_ventes_jour</c> : surtout pas de
    /// passage par <c>VentesParMoisAsync</c> ni par la fenêtre 3 ans des KPI :
    /// un .Take() ou une borne basse tronqueraient la liste.
    /// </summary>
    public async Task<List<int>> GetAnneesDisponiblesAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();
        // The year list is reduced on the server; the descending sort is done in memory.
        return (await ctx.AggVentesJours.AsNoTracking()
                .Select(r => r.DateKey / 10000)
                .Distinct()
                .ToListAsync(ct))
            .OrderByDescending(a => a)
            .ToList();
    }


    public static readonly string[] MoisFr = new[]
    {
        "JANVIER", "FÉVRIER", "MARS", "AVRIL", "MAI", "JUIN", "JUILLET", "AOÛT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DÉCEMBRE"
    };

    public static ComparaisonSynthese Synthetiser(List<ComparaisonAnnee> lignes, int mois)
    {
        // The month is clamped so an out-of-range value still yields a label instead of throwing.
        if (lignes == null || lignes.Count == 0)
            return new ComparaisonSynthese { Periode = MoisFr[Math.Clamp(mois, 1, 12) - 1] + " — aucune donnée", NbAnnees = 0 };

        var premier = lignes[0];
        var dernier = lignes[^1];
        var s = new ComparaisonSynthese
        {
            Periode = lignes.Count == 1 ? premier.Libelle : $"{premier.Libelle} → {dernier.Libelle}",
            NbAnnees = lignes.Count,
            CaPremier = premier.CA,
            CaDernier = dernier.CA,
            EvolutionGlobaleCa = Variation(premier.CA, dernier.CA),
        };

        int ecart = lignes.Count - 1;
        // The geometric mean needs a positive ratio and at least two lines; otherwise
        // CroissanceAnnuelleMoyenne stays unset.
        if (ecart > 0 && premier.CA > 0 && dernier.CA > 0)
        {
            // Uses lines - 1 as the number of years, so gaps in the years are not taken into
            // account. Example: 100 000 to 121 000 over 3 lines gives sqrt(1.21) - 1 = 10 % per
            // year.
            s.CroissanceAnnuelleMoyenne = (Math.Pow((double)(dernier.CA / premier.CA), 1.0 / ecart) - 1.0) * 100.0;
        }
        return s;
    }

}
