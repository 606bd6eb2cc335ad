/*
 * Builds a pivot-style sales result from pre-aggregated tables. ExecuteAsync reads either the
 * general sales aggregate or the per-supplier aggregate, joins it to the date dimension, applies
 * the date-key range and optional list filters in SQL, and loads the rows into memory. When
 * suppliers are involved it also fetches their names. Assembler then computes totals, a time
 * series, CHIFA components, per-dimension breakdowns and the row/column table, all in memory.
 * Valeur (the chosen measure) and Cle (the label of a dimension value) are shared by every step,
 * so cells, series points and breakdowns all sum the same quantity.
 */
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Statistiques.Query;

public class CubeQuery
{
    /// <summary>
    /// Called once per ExecuteAsync, so each execution gets its own context, which is disposed when
    /// that call returns.
    /// </summary>
    private readonly Func<AppDbContext> _dbContextFactory;

    public CubeQuery(Func<AppDbContext> dbContextFactory) => _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>Ligne agrégée intermédiaire (après projection SQL + GROUP BY en mémoire).</summary>
    private sealed class LigneCube
    {
        /// <summary>
        /// Integer date in the same yyyymmdd form produced by DateKey(DateTime), and used as the
        /// join key with the date dimension.
        /// </summary>
        public int DateKey;
        public int Annee;
        public int Trimestre;
        public int Mois;
        public int SemaineISO;
        /// <summary>
        /// ISO week-year computed inside the query; it differs from Annee only around the
        /// January/December boundary.
        /// </summary>
        public int AnneeISO;
        public string Canal;
        public string Organisme;
        public string CategorieProduit;
        public string OrigineDocument;
        /// <summary>
        /// Stays Guid.Empty when the general aggregate is read, because that projection does not
        /// set it.
        /// </summary>
        public Guid FournisseurId;
        public decimal CA;
        public decimal CoutAchat;
        public decimal Marge;
        public decimal Unites;
        public decimal PartCaisse;
        public decimal PartAssure;
        public decimal Majoration;
        public decimal Fae;
        public decimal CaUg;
        public decimal QuantiteUg;
        public int NbLignes;
    }

    /// <summary>
    /// Packs a date into a sortable integer, e.g. year 2000, month 12, day 31 gives 2000*10000 +
    /// 12*100 + 31 = 20001231. Numeric order matches calendar order, which is what makes the
    /// DuDateKey/AuDateKey range comparison work.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>Exécute la requête OLAP. Interroge spécifiquement les tables cube (AggVentesAnalyse|Fournisseur + DimDate).</summary>
    public async Task<CubeResultat> ExecuteAsync(FiltreCube filtre, CancellationToken ct = default)
    {
        if (filtre == null) throw new ArgumentNullException(nameof(filtre));

        // The context must stay alive until after the supplier-name lookup below; it is disposed
        // on return.
        using var ctx = _dbContextFactory();

        // The supplier aggregate is needed whenever suppliers are an axis or a filter, since only
        // that source carries FournisseurId. The supplier filter below is applied only when this
        // flag is already true.
        var parFournisseur = filtre.AxeLigne == DimensionCube.Fournisseur ||
                             filtre.AxeColonne == DimensionCube.Fournisseur ||
                             (filtre.Fournisseurs != null && filtre.Fournisseurs.Count > 0);

        IQueryable<LigneCube> qFinal;
        if (!parFournisseur)
        {
            // ISO year rule: a January row in week 52 or 53 belongs to the previous ISO year, and
            // a December row in week 1 to the next one. For example, Mois 1, SemaineISO 53, Annee
            // 2021 gives AnneeISO 2020.
            qFinal = ctx.AggVentesAnalyses.AsNoTracking()
                .Join(ctx.DimDates.AsNoTracking(), a => a.DateKey, d => d.DateKey, (a, d) => new { a, d })
                .Where(x => x.a.DateKey >= filtre.DuDateKey && x.a.DateKey <= filtre.AuDateKey)
                .Select(x => new LigneCube
                {
                    DateKey = x.a.DateKey,
                    Annee = x.d.Annee,
                    AnneeISO = (x.d.Mois == 1 && x.d.SemaineISO >= 52) ? x.d.Annee - 1 : (x.d.Mois == 12 && x.d.SemaineISO == 1) ? x.d.Annee + 1 : x.d.Annee,
                    Trimestre = x.d.Trimestre,
                    Mois = x.d.Mois,
                    SemaineISO = x.d.SemaineISO,
                    Canal = x.a.Canal,
                    Organisme = x.a.Organisme,
                    CategorieProduit = x.a.CategorieProduit,
                    OrigineDocument = x.a.OrigineDocument,
                    CA = x.a.CA,
                    CoutAchat = x.a.CoutAchat,
                    Marge = x.a.Marge,
                    Unites = x.a.Unites,
                    PartCaisse = x.a.PartCaisse,
                    PartAssure = x.a.PartAssure,
                    Majoration = x.a.Majoration,
                    Fae = x.a.Fae,
                    CaUg = x.a.CaUg,
                    QuantiteUg = x.a.QuantiteUg,
                    NbLignes = x.a.NbLignes
                });
        }
        else
        {
            // Same projection as the other branch, plus FournisseurId. Both projections must be
            // kept identical, or results would differ depending on whether suppliers are involved.
            qFinal = ctx.AggVentesFournisseurs.AsNoTracking()
                .Join(ctx.DimDates.AsNoTracking(), a => a.DateKey, d => d.DateKey, (a, d) => new { a, d })
                .Where(x => x.a.DateKey >= filtre.DuDateKey && x.a.DateKey <= filtre.AuDateKey)
                .Select(x => new LigneCube
                {
                    DateKey = x.a.DateKey,
                    Annee = x.d.Annee,
                    AnneeISO = (x.d.Mois == 1 && x.d.SemaineISO >= 52) ? x.d.Annee - 1 : (x.d.Mois == 12 && x.d.SemaineISO == 1) ? x.d.Annee + 1 : x.d.Annee,
                    Trimestre = x.d.Trimestre,
                    Mois = x.d.Mois,
                    SemaineISO = x.d.SemaineISO,
                    Canal = x.a.Canal,
                    Organisme = x.a.Organisme,
                    CategorieProduit = x.a.CategorieProduit,
                    OrigineDocument = x.a.OrigineDocument,
                    FournisseurId = x.a.FournisseurId,
                    CA = x.a.CA,
                    CoutAchat = x.a.CoutAchat,
                    Marge = x.a.Marge,
                    Unites = x.a.Unites,
                    PartCaisse = x.a.PartCaisse,
                    PartAssure = x.a.PartAssure,
                    Majoration = x.a.Majoration,
                    Fae = x.a.Fae,
                    CaUg = x.a.CaUg,
                    QuantiteUg = x.a.QuantiteUg,
                    NbLignes = x.a.NbLignes
                });
        }

        // Filtres additionnels
        if (filtre.Canaux is { Count: > 0 }) { var v = filtre.Canaux.ToList(); qFinal = qFinal.Where(x => v.Contains(x.Canal)); }
        // Each list filter applies only when the list has at least one entry; a null or empty list
        // means no restriction. Copying to a List lets EF translate Contains into an SQL IN
        // clause.
        if (filtre.Organismes is { Count: > 0 }) { var v = filtre.Organismes.ToList(); qFinal = qFinal.Where(x => v.Contains(x.Organisme)); }
        if (filtre.Categories is { Count: > 0 }) { var v = filtre.Categories.ToList(); qFinal = qFinal.Where(x => v.Contains(x.CategorieProduit)); }
        if (filtre.Origines is { Count: > 0 }) { var v = filtre.Origines.ToList(); qFinal = qFinal.Where(x => v.Contains(x.OrigineDocument)); }
        // parFournisseur is necessarily true when this applies, so the supplier table is being
        // queried and FournisseurId is populated.
        if (filtre.Fournisseurs is { Count: > 0 }) { var v = filtre.Fournisseurs.ToList(); qFinal = qFinal.Where(x => v.Contains(x.FournisseurId)); }

        // From here on, all grouping and sorting happen in memory on the filtered rows.
        var lignes = await qFinal.ToListAsync(ct);

        // Stays empty when not working by supplier; Cle then never needs supplier names.
        var noms = new Dictionary<Guid, string>();
        if (parFournisseur)
        {
            // Excludes Guid.Empty and duplicates so that the name lookup sends each real supplier
            // id only once.
            var ids = lignes.Select(l => l.FournisseurId).Where(i => i != Guid.Empty).Distinct().ToList();
            if (ids.Count > 0)
            {
                noms = await ctx.Fournisseurs.AsNoTracking()
                    .Where(fo => ids.Contains(fo.Id))
                    .Select(fo => new { fo.Id, fo.Nom })
                    .ToDictionaryAsync(fo => fo.Id, fo => fo.Nom, ct);
            }
        }

        // Names missing from noms are passed as-is and left to LibellesDimensions.Fournisseur to
        // label.
        return Assembler(filtre, lignes, noms, parFournisseur);
    }

    /// <summary>
    /// The Total* fields are raw sums that do not depend on the chosen measure; only Total follows
    /// f.Mesure. With no rows, every sum is zero.
    /// </summary>
    private static CubeResultat Assembler(FiltreCube f, List<LigneCube> lignes, Dictionary<Guid, string> noms, bool parFournisseur)
    {
        var res = new CubeResultat
        {
            TotalCA           = lignes.Sum(l => l.CA),
            TotalCoutAchat    = lignes.Sum(l => l.CoutAchat),
            TotalMarge        = lignes.Sum(l => l.Marge),
            TotalMajoration   = lignes.Sum(l => l.Majoration),
            TotalFae          = lignes.Sum(l => l.Fae),
            TotalCaUg         = lignes.Sum(l => l.CaUg),
            TotalNbLignes     = lignes.Sum(l => l.NbLignes)
        };
        res.Total = lignes.Sum(l => Valeur(f.Mesure, l));

        res.Serie = ConstruireSerie(f, lignes);
        res.Composantes = ConstruireComposantes(lignes);
        res.Ventilations = ConstruireVentilations(f, lignes, noms, parFournisseur);

        RemplirTableau(f, lignes, res, noms);
        return res;
    }

    /// <summary>
    /// Maps a row to the selected measure. For example, CaEncaisse with CA 100, Majoration 10 and
    /// Fae 5 gives 115. Any unlisted measure falls back to CA, matching the fallback in NomMesure.
    /// </summary>
    private static decimal Valeur(MesureCube mesure, LigneCube l) => mesure switch
    {
        MesureCube.CA            => l.CA,
        MesureCube.CaEncaisse    => l.CA + l.Majoration + l.Fae,
        MesureCube.Benefice      => l.Marge,
        MesureCube.BeneficeTotal => l.Marge + l.Majoration + l.Fae,
        MesureCube.CoutAchat     => l.CoutAchat,
        MesureCube.Unites        => l.Unites,
        MesureCube.NbLignes      => l.NbLignes,
        MesureCube.CaSansUg      => l.CA - l.CaUg,
        MesureCube.CaUg          => l.CaUg,
        MesureCube.BoitesUg      => l.QuantiteUg,
        _                        => l.CA
    };

    /// <summary>
    /// The returned label is also the grouping key, so two raw values that get the same label merge
    /// into one group. Aucune and any other unlisted dimension map to "Total", which is what
    /// Ordonner returns for Aucune.
    /// </summary>
    private static string Cle(DimensionCube dim, LigneCube l, Granularite gran, Dictionary<Guid, string> noms) => dim switch
    {
        DimensionCube.Temps               => LibellesCalendaires.Label(gran, AnneeDuPas(gran, l), l.Trimestre, l.Mois, l.SemaineISO, l.DateKey),
        DimensionCube.Canal               => LibellesDimensions.Canal(l.Canal),
        DimensionCube.Organisme           => LibellesDimensions.Organisme(l.Organisme),
        DimensionCube.CategorieProduit    => LibellesDimensions.Categorie(l.CategorieProduit),
        DimensionCube.OrigineDocument     => LibellesDimensions.Origine(l.OrigineDocument),
        DimensionCube.Fournisseur         => LibellesDimensions.Fournisseur(l.FournisseurId, noms),
        _                                 => "Total"
    };

    // AnneeISO (SemaineISO<->Annne) est precalcule dans la requete EF.

    /// <summary>Année de rattachement d'une ligne, cohérente avec le pas : ISO pour la semaine, calendaire sinon.</summary>
    private static int AnneeDuPas(Granularite gran, LigneCube l)
        => gran == Granularite.Semaine ? l.AnneeISO : l.Annee;

    /// <summary>
    /// Numeric sort key for a time bucket, built with the same year choice as the label, so weeks
    /// sort by ISO year.
    /// </summary>
    private static int RangTemps(LigneCube l, Granularite gran)
        => LibellesCalendaires.Cle(gran, AnneeDuPas(gran, l), l.Trimestre, l.Mois, l.SemaineISO, l.DateKey);

    /// <summary>
    /// Gives the display order of one axis. Time buckets are ordered by the smallest rank found in
    /// each label group. Other dimensions are ordered by descending measure total, with ties broken
    /// by label using the current culture.
    /// </summary>
    private static List<string> Ordonner(DimensionCube dim, List<LigneCube> lignes, FiltreCube f, Dictionary<Guid, string> noms)
    {
        if (dim == DimensionCube.Aucune) return ["Total"];
        if (dim == DimensionCube.Temps)
        {
            return lignes.GroupBy(l => Cle(dim, l, f.Granularite, noms)).OrderBy(g => g.Min(l => RangTemps(l, f.Granularite))).Select(g => g.Key).ToList();
        }
        return lignes.GroupBy(l => Cle(dim, l, f.Granularite, noms))
                     .OrderByDescending(g => g.Sum(l => Valeur(f.Mesure, l)))
                     .ThenBy(g => g.Key, StringComparer.CurrentCulture)
                     .Select(g => g.Key).ToList();
    }

    /// <summary>
    /// Headers are computed separately from cells. A cell is the measure summed over one (row
    /// label, column label) pair. Cells that sum to zero are dropped, so consumers must treat a
    /// missing pair as zero.
    /// </summary>
    private static void RemplirTableau(FiltreCube f, List<LigneCube> lignes, CubeResultat res, Dictionary<Guid, string> noms)
    {
        res.Lignes = Ordonner(f.AxeLigne, lignes, f, noms);
        res.Colonnes = Ordonner(f.AxeColonne, lignes, f, noms);

        res.Cellules = lignes.GroupBy(l => (L: Cle(f.AxeLigne, l, f.Granularite, noms), C: Cle(f.AxeColonne, l, f.Granularite, noms)))
                             .Select(g => new CelluleCube
                             {
                                 Ligne = g.Key.L,
                                 Colonne = g.Key.C,
                                 Valeur = g.Sum(l => Valeur(f.Mesure, l))
                             })
                             .Where(c => c.Valeur != 0)
                             .ToList();
    }

    /// <summary>
    /// The series always groups by time rank at the chosen granularity, whatever the table axes
    /// are. Each point's label takes year, quarter, month and week from the first row in the group
    /// and uses the group's smallest DateKey.
    /// </summary>
    private static SerieResultat ConstruireSerie(FiltreCube f, List<LigneCube> lignes)
    {
        var points = lignes.GroupBy(l => RangTemps(l, f.Granularite))
            .OrderBy(g => g.Key)
            .Select(g => new SeriePoint
            {
                Cle   = g.Key,
                Label = LibellesCalendaires.Label(f.Granularite, AnneeDuPas(f.Granularite, g.First()), g.First().Trimestre, g.First().Mois, g.First().SemaineISO, g.Min(l => l.DateKey)),
                Valeur = g.Sum(l => Valeur(f.Mesure, l))
            })
            .ToList();

        var s = new SerieResultat
        {
            Nom = NomMesure(f.Mesure),
            Points = points
        };
        // With no points, Total, Min, Max and Moyenne keep their default values.
        if (points.Count > 0)
        {
            s.Total  = points.Sum(p => p.Valeur);
            s.Min    = points.Min(p => p.Valeur);
            s.Max    = points.Max(p => p.Valeur);
            // This is a mean per bucket, not per day. For example, points 10, 20 and 30 give Total
            // 60 and Moyenne 20.
            s.Moyenne = s.Total / points.Count;
        }
        return s;
    }

    /// <summary>
    /// Components always use CA and its parts, whatever the selected measure. Canal is compared to
    /// the literal "Chifa" with ordinal, case-sensitive equality.
    /// </summary>
    private static List<ComposanteCube> ConstruireComposantes(List<LigneCube> lignes)
    {
        // Non remboursé is what is left of CHIFA revenue after both shares. For example, CA 1000,
        // part caisse 600 and part assuré 150 give 250. Components equal to zero are removed.
        var chifa = lignes.Where(l => l.Canal == "Chifa").ToList();
        var ca = chifa.Sum(l => l.CA);
        var pc = chifa.Sum(l => l.PartCaisse);
        var pa = chifa.Sum(l => l.PartAssure);
        return new List<ComposanteCube>
        {
            new() { Nom = "Part caisse (CHIFA)",    Montant = pc },
            new() { Nom = "Part assuré (CHIFA)",    Montant = pa },
            new() { Nom = "Non remboursé (CHIFA)",  Montant = ca - pc - pa },
            new() { Nom = "Vente libre",            Montant = lignes.Where(l => l.Canal != "Chifa").Sum(l => l.CA) },
            new() { Nom = "Majoration",             Montant = lignes.Sum(l => l.Majoration) },
            new() { Nom = "Forfait d'acte (FAE)",   Montant = lignes.Sum(l => l.Fae) },
        }.Where(c => c.Montant != 0).ToList();
    }

    /// <summary>Nombre maximal de postes détaillés par ventilation (au-delà, agrégés en « Autres »).</summary>
    private const int MaxPostesParVentilation = 12;

    /// <summary>
    /// Breakdowns use the selected measure. Posts are sorted by absolute value, so a large negative
    /// amount ranks near the top.
    /// </summary>
    private static List<VentilationCube> ConstruireVentilations(FiltreCube f, List<LigneCube> lignes, Dictionary<Guid, string> noms, bool parFournisseur)
    {
        // Chaque dimension reçoit sa propre ventilation calculée sur l'ensemble des lignes,
        // indépendamment des axes choisis pour le tableau.
        var dims = new List<DimensionCube> { DimensionCube.Canal, DimensionCube.Organisme, DimensionCube.CategorieProduit, DimensionCube.OrigineDocument };
        if (parFournisseur) dims.Add(DimensionCube.Fournisseur);

        var res = new List<VentilationCube>();
        foreach (var dim in dims)
        {
            var postes = lignes
                .GroupBy(l => Cle(dim, l, f.Granularite, noms))
                .Select(g => new ComposanteCube { Nom = g.Key, Montant = g.Sum(l => Valeur(f.Mesure, l)) })
                .Where(p => p.Montant != 0)
                .OrderByDescending(p => Math.Abs(p.Montant))
                .ThenBy(p => p.Nom, StringComparer.CurrentCulture)
                .ToList();

            // Example: 15 posts keep the first 12, plus "Autres (3)" holding the sum of the last
            // 3, for 13 entries in total.
            if (postes.Count > MaxPostesParVentilation)
            {
                var reste = postes.Skip(MaxPostesParVentilation).ToList();
                postes = postes.Take(MaxPostesParVentilation).ToList();
                postes.Add(new ComposanteCube
                {
                    Nom = $"Autres ({reste.Count})",
                    Montant = reste.Sum(p => p.Montant)
                });
            }

            // A dimension whose posts all sum to zero gets no breakdown at all.
            if (postes.Count > 0)
                res.Add(new VentilationCube { Dimension = dim.ToString(), Libelle = LibellesDimensions.NomAxe(dim), Postes = postes });
        }
        return res;
    }

    /// <summary>
    /// Display name of the series; keep it aligned with the cases in Valeur.
    /// </summary>
    private static string NomMesure(MesureCube m) => m switch
    {
        MesureCube.CA             => "Chiffre d'affaires",
        MesureCube.CaEncaisse     => "CA encaissé (avec majoration et FAE)",
        MesureCube.Benefice       => "Bénéfice",
        MesureCube.BeneficeTotal  => "Bénéfice total (avec majoration et FAE)",
        MesureCube.CoutAchat      => "Coût d'achat",
        MesureCube.Unites         => "Unités vendues",
        MesureCube.NbLignes       => "Lignes de vente",
        MesureCube.CaSansUg       => "CA sans UG",
        MesureCube.CaUg           => "CA des UG (unités gratuites)",
        MesureCube.BoitesUg       => "Boîtes UG vendues",
        _                         => "Chiffre d'affaires"
    };
}
