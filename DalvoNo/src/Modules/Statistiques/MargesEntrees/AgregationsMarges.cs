namespace DalvoNo.Modules.Statistiques.MargesEntrees;

/// <summary>
/// Une option de filtre typée d'une ComboBox d'en-tête (Section A).
/// </summary>
public sealed class OptionMarge<T>
{
    public T Valeur { get; init; }
    public string Libelle { get; init; }
    public override string ToString() => Libelle;
}

/// <summary>Une carte du panneau de synthèse (Section B).</summary>
public sealed class CarteMarge
{
    public string Titre { get; init; }
    public string Valeur { get; init; }
    public string Detail { get; init; }
    public bool EstAlerte { get; init; }
}

/// <summary>
/// Cumul de lots commun aux vues par entrée et par fournisseur.
/// </summary>
public abstract class AgregatMarge
{
    /// <summary>
    /// Each counter is incremented once per lot by Cumuler. A lot can count both as an anomaly and
    /// under one status.
    /// </summary>
    public int NbLots { get; set; }
    public int NbAnomalies { get; set; }
    public int NbNegatives { get; set; }
    public int NbNulles { get; set; }
    public int NbSousMinimum { get; set; }
    public int NbSousHabituelle { get; set; }

    public decimal CoutAchat { get; set; }
    public decimal ValeurVente { get; set; }
    public decimal MargeReelle { get; set; }
    public decimal ManqueAGagner { get; set; }

    /// <summary>
    /// <c>0</c> si le coût d'achat est nul.
    /// </summary>
    public decimal TauxMargeReelle => CoutAchat > 0 ? Math.Round(MargeReelle / CoutAchat * 100, 2) : 0;

    /// <summary>Part des lots en anomalie, en pourcentage.</summary>
    public decimal PartAnomalies => NbLots > 0 ? Math.Round(NbAnomalies * 100m / NbLots, 1) : 0;

    internal void Cumuler(Produits.Marges.LigneMargeEntree l)
    {
        NbLots++;
        if (l.EstAnomalie) NbAnomalies++;
        switch (l.Statut)
        {
            case Produits.Marges.StatutMarge.Negative: NbNegatives++; break;
            case Produits.Marges.StatutMarge.Nulle: NbNulles++; break;
            case Produits.Marges.StatutMarge.SousMinimum: NbSousMinimum++; break;
            case Produits.Marges.StatutMarge.SousHabituelle: NbSousHabituelle++; break;
        }

        // Lots with a net price of 0 or less add nothing to cost, sale value or real margin, but
        // they still count in the totals and still add to ManqueAGagner.
        if (l.Net > 0)
        {
            // Each lot is rounded to cents before being added, so the totals can differ slightly
            // from rounding the overall sum.
            CoutAchat += Math.Round(l.Qte * l.Net, 2);
            ValeurVente += Math.Round(l.Qte * l.PrixVente, 2);
            MargeReelle += l.MargeReelleLot;
        }
        ManqueAGagner += l.ManqueAGagner;
    }
}

/// <summary>Une ligne de la vue par entrée (groupée sur <c>EntreeId</c>).</summary>
public sealed class MargeEntreeRow : AgregatMarge
{
    public int EntreeId { get; set; }
    public DateTime DateEntree { get; set; }
    public string? Piece { get; set; }
    public string? Numero { get; set; }
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; } = null!;
}

/// <summary>Une ligne de la vue par fournisseur (un fournisseur par ligne).</summary>
public sealed class MargeFournisseurRow : AgregatMarge
{
    public int Rang { get; set; }
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; } = null!;
    public int NbEntrees { get; set; }

    /// <summary>Médiane des marges saisies en entrée, en pourcentage ; <c>null</c> sans saisie.</summary>
    public decimal? MargeSaisieMediane { get; set; }
}

/// <summary>
/// Agrégations de la page Marges des entrées (Section B).
/// </summary>
public static class AgregationsMarges
{
    /// <summary>
    /// Libellé de regroupement pour un fournisseur sans nom
    /// renseigné.
    /// </summary>
    public const string SansFournisseur = "(fournisseur inconnu)";
    /// <summary>Applique le filtre typé des ComboBox de Section A.</summary>
    public static bool Retenir(Produits.Marges.LigneMargeEntree l, FiltreStatutMarge filtre) => filtre switch
    {
        FiltreStatutMarge.Anomalies => l.EstAnomalie,
        FiltreStatutMarge.Negatives => l.Statut == Produits.Marges.StatutMarge.Negative,
        FiltreStatutMarge.Nulles => l.Statut == Produits.Marges.StatutMarge.Nulle,
        FiltreStatutMarge.NegativesEtNulles =>
            l.Statut is Produits.Marges.StatutMarge.Negative or Produits.Marges.StatutMarge.Nulle,
        FiltreStatutMarge.SousMinimum => l.Statut == Produits.Marges.StatutMarge.SousMinimum,
        FiltreStatutMarge.SousHabituelle => l.Statut == Produits.Marges.StatutMarge.SousHabituelle,
        _ => true,
    };

    /// <summary>
    /// Vue par entrée : les entrées aux marges négatives ou nulles d'abord,
    /// puis celles qui comptent le plus d'anomalies.
    /// </summary>
    public static List<MargeEntreeRow> ParEntree(IEnumerable<Produits.Marges.LigneMargeEntree> lignes) =>
        (lignes ?? Enumerable.Empty<Produits.Marges.LigneMargeEntree>())
            .GroupBy(l => l.EntreeId)
            .Select(g =>
            {
                // Header fields come from the group's first lot, so they assume every lot of one
                // entry carries the same date, document and supplier.
                var lot0 = g.First();
                var row = new MargeEntreeRow
                {
                    EntreeId = g.Key,
                    DateEntree = lot0.DateEntree,
                    Piece = lot0.Piece,
                    Numero = lot0.NumeroEntree,
                    FournisseurId = lot0.FournisseurId,
                    Fournisseur = string.IsNullOrWhiteSpace(lot0.Fournisseur) ? SansFournisseur : lot0.Fournisseur,
                };
                foreach (var l in g) row.Cumuler(l);
                return row;
            })
            .OrderByDescending(r => r.NbNegatives + r.NbNulles)
            .ThenByDescending(r => r.NbAnomalies)
            .ThenByDescending(r => r.DateEntree)
            .ToList();

    /// <summary>
    /// Vue par fournisseur : par manque à gagner décroissant, une pratique à
    /// aligner est ce qui coûte le plus.
    /// </summary>
    public static List<MargeFournisseurRow> ParFournisseur(IEnumerable<Produits.Marges.LigneMargeEntree> lignes)
    {
        var rows = (lignes ?? Enumerable.Empty<Produits.Marges.LigneMargeEntree>())
            .GroupBy(l => l.FournisseurId)
            .Select(g =>
            {
                // The displayed name is taken from the first lot. Grouping is on FournisseurId, so
                // lots with different names but the same id merge into one row.
                var lot0 = g.First();
                var row = new MargeFournisseurRow
                {
                    FournisseurId = g.Key,
                    Fournisseur = string.IsNullOrWhiteSpace(lot0.Fournisseur) ? SansFournisseur : lot0.Fournisseur,
                    NbEntrees = g.Select(l => l.EntreeId).Distinct().Count(),
                    // Seuls les lots qui portent une saisie contribuent.
                    MargeSaisieMediane = Produits.Marges.AnalyseMarge
                        .Mediane(g.Where(l => l.MargeSaisie.HasValue).Select(l => l.MargeSaisie!.Value))
                        is { } m ? Math.Round(m * 100, 2) : null,
                };
                foreach (var l in g) row.Cumuler(l);
                return row;
            })
            .OrderByDescending(r => r.ManqueAGagner)
            .ThenByDescending(r => r.NbAnomalies)
            .ThenBy(r => r.Fournisseur)
            .ToList();

        // Rank is 1-based and assigned only after the final sort, so it follows the displayed
        // order.
        for (var i = 0; i < rows.Count; i++) rows[i].Rang = i + 1;
        return rows;
    }

    /// <summary>
    /// Vue par lot : les pires d'abord.
    /// </summary>
    public static List<Produits.Marges.LigneMargeEntree> ParLot(IEnumerable<Produits.Marges.LigneMargeEntree> lignes) =>
        (lignes ?? Enumerable.Empty<Produits.Marges.LigneMargeEntree>())
            .OrderByDescending(l => l.Statut)
            .ThenByDescending(l => l.ManqueAGagner)
            .ThenByDescending(l => l.DateEntree)
            .ToList();
}
