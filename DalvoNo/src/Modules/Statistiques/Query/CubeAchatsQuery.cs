using System.Globalization;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.Query;

/// <summary>
/// Interroge les lignes d'achat du cube, puis agrège en mémoire les totaux, les
/// ventilations, la série et le pivot.
/// </summary>
public class CubeAchatsQuery
{
    /// <summary>Cap sur les postes de ventilation et sur les valeurs du pivot : 12.</summary>
    public const int MaxPostes = 12;

    private readonly Func<AppDbContext> _dbContextFactory;

    public CubeAchatsQuery(Func<AppDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>AAAAMMJJ — la clé de date du cube.</summary>
    public static int DateKey(DateTime d) => CubeQuery.DateKey(d);

    /// <summary>La requête du canevas Achats : charge les lignes de la période du filtre,
    /// résout les noms des fournisseurs et des fabricants, puis assemble le résultat.</summary>
    public async Task<CubeAchatsResultat> ExecuteAsync(FiltreCubeAchats filtre, CancellationToken ct = default)
    {
        if (filtre is null) throw new ArgumentNullException(nameof(filtre));

        // Both bounds are inclusive. Keys in yyyymmdd form compare in calendar order, so the range
        // filter works on integers.
        int debut = filtre.DuDateKey;
        int fin = filtre.AuDateKey;
        List<LigneAchatCube> lignes;
        Dictionary<Guid, string> fournisseurs;
        IReadOnlyDictionary<int, string> fabricants;
        await using var context = _dbContextFactory();
        // The sort on date, supplier, category and manufacturer fixes the input order, so results
        // are reproducible.
        lignes = await (from f in context.FaitAchats.AsNoTracking()
                        where f.DateKey >= debut && f.DateKey <= fin
                        join e in context.Set<EntreeSet>() on f.EntreeId equals e.Id
                        group f by new { f.DateKey, f.FournisseurId, f.CategorieProduit, f.FabricantId, f.EstAvoir, e.TypeEntree } into g
                        orderby g.Key.DateKey, g.Key.FournisseurId, g.Key.CategorieProduit, g.Key.FabricantId
                        select new LigneAchatCube
                        {
                            DateKey = g.Key.DateKey, FournisseurId = g.Key.FournisseurId, CategorieProduit = g.Key.CategorieProduit,
                            FabricantId = g.Key.FabricantId, EstAvoir = g.Key.EstAvoir, TypeEntree = g.Key.TypeEntree,
                            Qte = g.Sum(x => x.Qte), TotalHt = g.Sum(x => x.TotalHt), TotalTtc = g.Sum(x => x.TotalTtc),
                            TotalTva = g.Sum(x => x.TotalTva), TotalRemise = g.Sum(x => x.TotalRemise), TotalNet = g.Sum(x => x.TotalNet),
                            NbLignes = g.Count(),
                        })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var fids = lignes.Select(l => l.FournisseurId).Where(i => i != Guid.Empty).Distinct().ToList();
        fournisseurs = await context.Fournisseurs.AsNoTracking()
            .Where(fo => fids.Contains(fo.Id))
            .Select(fo => new { fo.Id, fo.Nom })
            .ToDictionaryAsync(fo => fo.Id, fo => fo.Nom, ct).ConfigureAwait(false);
        var labs = lignes.Where(l => l.FabricantId.HasValue).Select(l => l.FabricantId!.Value).Distinct().ToList();
        fabricants = await context.Fabricants.AsNoTracking()
            .Where(fa => labs.Contains(fa.Id))
            .ToDictionaryAsync(fa => fa.Id, fa => fa.Nom, ct).ConfigureAwait(false);

        return Assembler(filtre, lignes, fournisseurs, fabricants);
    }

    /// <summary>Pièce d'achat : une remise financière ; sinon un avoir (montants signés) ;
    /// sinon la facture ou le bon de livraison selon le type d'entrée.</summary>
    public static string CodePiece(LigneAchatCube l)
    {
        // Financial discounts are checked before EstAvoir, so a discount line carrying a credit
        // flag is still classed as RemiseFinanciere.
        if (l.CategorieProduit == "Remise financière") return "RemiseFinanciere";
        if (l.EstAvoir) return "Avoir";
        return l.TypeEntree switch
        {
            TypeEntree.Facture => "Facture",
            TypeEntree.BL => "BL",
            _ => "Inconnue",
        };
    }

    /// <summary>Un avoir compte en négatif ; une remise financière compte toujours en
    /// positif ; le nombre de lignes est une mesure de comptage, jamais signée — un avoir
    /// n'y compte pas.</summary>
    public static decimal Valeur(MesureAchat mesure, LigneAchatCube l)
    {
        decimal signe = l.EstAvoir ? -1 : 1;
        return mesure switch
        {
            MesureAchat.Net => signe * l.TotalNet,
            MesureAchat.TotalHt => signe * l.TotalHt,
            MesureAchat.Tva => signe * l.TotalTva,
            MesureAchat.TotalTtc => signe * l.TotalTtc,
            MesureAchat.Remise => l.CategorieProduit == "Remise financière"
                ? Math.Abs(l.TotalRemise) : signe * l.TotalRemise,
            MesureAchat.Quantite => signe * l.Qte,
            MesureAchat.NbLignes => l.EstAvoir ? 0 : l.NbLignes,
            _ => signe * l.TotalNet,
        };
    }

    private static string Cle(DimensionAchat dim, LigneAchatCube l, Granularite gran,
        Dictionary<Guid, string> fournisseurs, IReadOnlyDictionary<int, string> fabricants) => dim switch
    {
        DimensionAchat.Temps => new Jour(l.DateKey).Label(gran),
        DimensionAchat.Fournisseur => LibellesDimensions.Fournisseur(l.FournisseurId, fournisseurs),
        DimensionAchat.CategorieProduit => LibellesDimensions.Categorie(l.CategorieProduit),
        DimensionAchat.Piece => LibellesAchats.Piece(CodePiece(l)),
        DimensionAchat.Fabricant => LibellesAchats.Fabricant(l.FabricantId, fabricants),
        _ => "Total",   // filet : un axe hors de la carte vit dans "Total", pas nulle part
    };

    /// <summary>Les axes au vocabulaire ouvert : au-delà du cap des douze postes les plus
    /// forts, le reste s'agrège en "Autres (n)".</summary>
    private static bool VocabulaireOuvert(DimensionAchat dim) =>
        dim is DimensionAchat.Fournisseur or DimensionAchat.Fabricant;

    /// <summary>Le calcul pur — l'agrégation du canevas : sommes, ventilations par le rang,
    /// le pivot, la série selon la granularité.</summary>
    public static CubeAchatsResultat Assembler(FiltreCubeAchats f, IReadOnlyList<LigneAchatCube> lignes,
        IReadOnlyDictionary<Guid, string>? nomsFournisseurs, IReadOnlyDictionary<int, string>? nomsFabricants)
    {
        if (f is null) throw new ArgumentNullException(nameof(f));
        // A null line list is treated as empty, so every total is zero and there are no entries.
        lignes ??= [];
        // The supplier names are copied into a Dictionary because Cle takes that concrete type.
        var fournisseurs = nomsFournisseurs is null ? new Dictionary<Guid, string>()
            : new Dictionary<Guid, string>(nomsFournisseurs);
        var fabricants = nomsFabricants ?? new Dictionary<int, string>();

        var r = new CubeAchatsResultat
        {
            Total = lignes.Sum(l => Valeur(f.Mesure, l)),
            TotalNet = lignes.Sum(l => Valeur(MesureAchat.Net, l)),
            TotalHt = lignes.Sum(l => Valeur(MesureAchat.TotalHt, l)),
            TotalTva = lignes.Sum(l => Valeur(MesureAchat.Tva, l)),
            TotalTtc = lignes.Sum(l => Valeur(MesureAchat.TotalTtc, l)),
            TotalRemise = lignes.Sum(l => Valeur(MesureAchat.Remise, l)),
            TotalQte = lignes.Sum(l => Valeur(MesureAchat.Quantite, l)),
            TotalNbLignes = (int)lignes.Sum(l => Valeur(MesureAchat.NbLignes, l)),
            NetFactures = SomTypePiece("Facture"),
            NetBl = SomTypePiece("BL"),
            NetAvoirs = -SomTypePiece("Avoir"),
            NetRemisesFinancieres = -SomTypePiece("RemiseFinanciere"),
        };
        r.Composantes = new[] { "Facture", "BL", "Avoir", "RemiseFinanciere", "Inconnue" }
            .Select(p => new ComposanteCube { Nom = LibellesAchats.Piece(p), Montant = SomTypePiece(p) })
            .Where(c => c.Montant != 0).ToList();

        // SomTypePiece is a local function, so the initializer above can call it. It always sums
        // the Net measure, whatever measure the filter selects.
        decimal SomTypePiece(string piece) => lignes
            .Where(l => CodePiece(l) == piece).Sum(l => Valeur(MesureAchat.Net, l));

        // La série : une valeur par tranche de la granularité qui porte des achats.
        var serie = lignes.Select(l => (j: new Jour(l.DateKey), l)).GroupBy(t => t.j.Rang(f.Granularite))
            .OrderBy(g => g.Key).Select(g => new SeriePoint
            {
                Cle = g.Key,
                Label = g.OrderBy(t => t.j.DateKey).First().j.Label(f.Granularite),
                Valeur = g.Sum(t => Valeur(f.Mesure, t.l)),
            }).ToList();
        r.Serie = new SerieResultat { Nom = LibellesAchats.NomMesure(f.Mesure), Points = serie };
        // Min and Max throw on an empty sequence. With no lines, Total, Min, Max and Moyenne keep
        // their default values.
        if (serie.Count > 0)
        {
            r.Serie.Total = serie.Sum(p => p.Valeur);
            r.Serie.Min = serie.Min(p => p.Valeur);
            r.Serie.Max = serie.Max(p => p.Valeur);
            r.Serie.Moyenne = r.Serie.Total / serie.Count;
        }

        // Les ventilations par axe — toutes, triées, cappées aux douze postes les plus forts.
        foreach (DimensionAchat dim in new[] { DimensionAchat.Fournisseur, DimensionAchat.CategorieProduit,
                                               DimensionAchat.Piece, DimensionAchat.Fabricant })
        {
            var postes = lignes.GroupBy(l => Cle(dim, l, f.Granularite, fournisseurs, fabricants))
                .Select(g => new ComposanteCube { Nom = g.Key, Montant = g.Sum(l => Valeur(f.Mesure, l)) })
                .Where(p => p.Montant != 0)
                .OrderByDescending(p => Math.Abs(p.Montant)).ThenBy(p => p.Nom, StringComparer.CurrentCulture)
                .ToList();
            if (postes.Count > MaxPostes)
            {
                var reste = postes.Skip(MaxPostes).ToList();
                postes = postes.Take(MaxPostes).ToList();
                // The "others" amount is signed, so it can be smaller than any single entry it
                // groups.
                postes.Add(new ComposanteCube { Nom = $"Autres ({reste.Count})",
                    Montant = reste.Sum(p => p.Montant) });
            }
            if (postes.Count > 0) r.Ventilations.Add(new VentilationCube
            {
                Dimension = dim.ToString(), Libelle = LibellesAchats.NomAxe(dim), Postes = postes,
            });
        }

        // Le Pivot — axes libres parmi Temps · Fournisseur · Catégorie de produit · Pièce · Fabricant.
        var cases = lignes.Select(l => (
            ligne: Cle(f.AxeLigne, l, f.Granularite, fournisseurs, fabricants),
            col: Cle(f.AxeColonne, l, f.Granularite, fournisseurs, fabricants),
            rang: new Jour(l.DateKey).Rang(f.Granularite),
            valeur: Valeur(f.Mesure, l))).ToList();
        // Postes "Autres" des vocabulaires OUVERTS (Fournisseur, Fabricant — au-delà du
        // cap le reste s'agrège, "Autres (n)") ; les axes à vocabulaire fermé (Pièce ·
        // Catégorie de produit) gardent tous leurs postes.
        if (VocabulaireOuvert(f.AxeColonne))
        {
            // Columns are ranked by the absolute value of their net sum, so a large credit balance
            // counts as strong. Ties are broken by culture-aware name order.
            var classees = cases.GroupBy(x => x.col).Select(g => new
            {
                Cle = g.Key,
                Intensite = Math.Abs(g.Sum(x => x.valeur)),
            }).OrderByDescending(c => c.Intensite).ThenBy(c => c.Cle, StringComparer.CurrentCulture).ToList();
            if (classees.Count > MaxPostes)
            {
                var gardees = new HashSet<string>(classees.Take(MaxPostes).Select(c => c.Cle));
                string autres = $"Autres ({classees.Count - MaxPostes})";
                // Columns outside the twelve largest by absolute sum are renamed "Autres (n)"
                // before cells are summed. With 15 columns, the last 3 merge into "Autres (3)".
                // Only the column axis is capped here; rows keep every key.
                cases = cases.Select(x => gardees.Contains(x.col) ? x : (x.ligne, autres, x.rang, x.valeur)).ToList();
            }
        }
        r.Lignes = orTri(f.AxeLigne, x => x.ligne);
        r.Colonnes = orTri(f.AxeColonne, x => x.col);
        r.Cellules = cases.GroupBy(x => (x.ligne, x.col)).Select(g => new CelluleCube
        {
            Ligne = g.Key.ligne, Colonne = g.Key.col, Valeur = g.Sum(x => x.valeur),
        }).Where(c => c.Valeur != 0).ToList();
        return r;

        // Le tri des axes : axe Temps → les tranches les PLUS ANCIENNES d'abord ; ailleurs →
        // les plus FORTES d'abord, le poste "Autres" en dernier ; "Aucune" garde son "Total".
        List<string> orTri(DimensionAchat dim, Func<(string ligne, string col, int rang, decimal valeur), string> cle)
        {
            // With no axis, the header is the single "Total", which matches the key Cle returns
            // for that case.
            if (dim == DimensionAchat.Aucune) return ["Total"];
            var groupes = cases.GroupBy(cle);
            return (dim == DimensionAchat.Temps
                    ? groupes.OrderBy(g => g.Min(x => x.rang))
                             .ThenBy(g => g.Key, StringComparer.CurrentCulture)
                    : groupes.OrderByDescending(g => g.Key.StartsWith("Autres (",
                            StringComparison.Ordinal) ? decimal.MinValue
                            : g.Sum(x => x.valeur))
                         .ThenBy(g => g.Key, StringComparer.CurrentCulture))
                .Select(g => g.Key).ToList();
        }
    }

    /// <summary>Le rang d'un jour selon la granularité : pour la semaine, l'identité ISO ;
    /// pour mois et trimestre, les composantes habituelles.</summary>
    private readonly struct Jour
    {
        public readonly int DateKey, Annee, AnneeIso, Trimestre, Mois, SemaineIso;
        public Jour(int dateKey)
        {
            DateKey = dateKey;
            Annee = dateKey / 10000;
            // The month is clamped to 1..12 (MaxPostes is 12) so a malformed key never makes the
            // DateTime constructor throw. For example, 20241300 is read as December.
            Mois = Math.Clamp(dateKey / 100 % 100, 1, MaxPostes);
            Trimestre = (Mois - 1) / 3 + 1;
            // The day is clamped to the length of the month, so 20230231 becomes 28 February 2023
            // and 20230200 becomes 1 February.
            int jour = Math.Clamp(dateKey % 100, 1, DateTime.DaysInMonth(Math.Clamp(Annee, 1, 9999), Mois));
            var date = new DateTime(Math.Clamp(Annee, 1, 9999), Mois, jour);
            // The ISO week year can differ from the calendar year. 30 December 2024 is week 1 of
            // 2025, which is why Rang and Label use AnneeIso for weeks.
            SemaineIso = ISOWeek.GetWeekOfYear(date);
            AnneeIso = ISOWeek.GetYear(date);
        }
        public int Rang(Granularite g) =>
            LibellesCalendaires.Cle(g, g == Granularite.Semaine ? AnneeIso : Annee, Trimestre, Mois, SemaineIso, DateKey);
        public string Label(Granularite g) =>
            LibellesCalendaires.Label(g, g == Granularite.Semaine ? AnneeIso : Annee, Trimestre, Mois, SemaineIso, DateKey);
    }
}
