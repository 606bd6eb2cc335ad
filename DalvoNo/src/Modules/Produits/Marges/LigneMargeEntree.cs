namespace DalvoNo.Modules.Produits.Marges;

/// <summary>
/// Une ligne d'entrée (pièce en cours ou point d'historique) avec ses marges calculées.
/// Toutes les marges sont exposées en fraction (0,08 = 8 %) ; les vues affichent en pourcent.
/// </summary>
public sealed class LigneMargeEntree
{
    public int LigneId { get; set; }
    public int EntreeId { get; set; }

    /// <summary>Numéro d'entrée (null si l'entrée n'est pas encore validée).</summary>
    public string? NumeroEntree { get; set; }
    public DateTime DateEntree { get; set; }
    public bool EstFacture { get; set; }
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; }

    public Guid ProduitId { get; set; }
    public string Produit { get; set; }

    /// <summary>Type du produit : parapharmacie ou médicament.</summary>
    public bool EstParapharmacie { get; set; }
    public string? Lot { get; set; }
    public decimal Qte { get; set; }
    public decimal PrixHt { get; set; }
    public decimal Ppa { get; set; }
    public decimal Shp { get; set; }
    public decimal PrixVente { get; set; }
    public decimal Net { get; set; }

    /// <summary>Stock au moment de l'entrée.</summary>
    public decimal QteStock { get; set; }

    /// <summary>Marge saisie (PPA − prix HT) / HT ; null si le prix HT est nul.</summary>
    public decimal? MargeSaisie { get; set; }
    /// <summary>Marge minimum du produit ; null si inconnue.</summary>
    public decimal? Minimum { get; set; }
    /// <summary>Marge habituelle (médiane de l'historique) ; null sans historique.</summary>
    public decimal? Habituelle { get; set; }
    /// <summary>Statut de marge de la ligne.</summary>
    public StatutMarge Statut { get; set; }

    public string Piece => EstFacture ? "Facture" : "BL";
    public string Type => EstParapharmacie ? "Parapharmacie" : "Médicament";
    public bool EstAnomalie => AnalyseMarge.EstAnomalie(Statut);
    public string StatutLibelle => AnalyseMarge.Libelle(Statut);

    /// <summary>Marge réelle unitaire (prix de vente − net) ; négative = vendue à perte.</summary>
    public decimal MargeReelle => AnalyseMarge.MargeReelle(PrixVente, Net);
    /// <summary>Marge réelle × quantité (arrondie à 2 décimales).</summary>
    public decimal MargeReelleLot => Math.Round(Qte * MargeReelle, 2);

    /// <summary>Marge saisie en pourcent (null si le prix HT est nul).</summary>
    public decimal? MargeSaisiePct => Pct(MargeSaisie);
    /// <summary>Marge réelle en pourcent du net d'achat (retours d'expérience — indicatif).</summary>
    public decimal? MargeReellePct => Pct(AnalyseMarge.MargeReellePourcent(PrixVente, Net));
    public decimal? MinimumPct => Pct(Minimum);
    public decimal? HabituellePct => Pct(Habituelle);

    /// <summary>Référence de rattrapage : Minimum (métier) à défaut Habituelle.</summary>
    public decimal? Reference => Minimum ?? Habituelle;

    /// <summary>Manque à gagner sur la ligne (anomalies seulement) ; jamais négatif.</summary>
    public decimal ManqueAGagner
    {
        get
        {
            if (!EstAnomalie)
                return 0m;
            if (Reference is decimal r && PrixHt > 0)
                return Math.Max(0m, Math.Round(Qte * (PrixHt * (1 + r) + Shp - PrixVente), 2));
            // Marge négative sans référence : réparation vers le net seul.
            return Statut == StatutMarge.Negative ? Math.Round(Qte * (Net - PrixVente), 2) : 0m;
        }
    }

    private static decimal? Pct(decimal? fraction) => fraction is decimal v ? Math.Round(v * 100, 2) : null;

    /// <summary>
    /// Calcule marges et statuts sur un lot de lignes.
    /// <paramref name="minimums"/> : marge métier par ProduitId ;
    /// <paramref name="historiques"/> : historique trié des marges par produit ;
    /// <paramref name="ratio"/> : seuil « sous l'habituelle » (ratio historique métier).
    /// </summary>
    public static void Evaluer(IEnumerable<LigneMargeEntree> lignes,
                               IReadOnlyDictionary<Guid, decimal>? minimums,
                               IReadOnlyDictionary<Guid, List<PointMarge>>? historiques,
                               decimal ratio)
    {
        foreach (var l in lignes ?? [])
        {
            l.MargeSaisie = AnalyseMarge.MargeSaisie(l.PrixHt, l.Ppa);
            // A product missing from the dictionary, or a null dictionary, leaves Minimum null.
            l.Minimum = minimums is not null && minimums.TryGetValue(l.ProduitId, out var mini) ? mini : null;
            // The history must be sorted by date and then LigneId for HabituelleAvant to cut it
            // correctly.
            l.Habituelle = historiques is not null && historiques.TryGetValue(l.ProduitId, out var hist)
                ? AnalyseMarge.HabituelleAvant(hist, l.DateEntree, l.LigneId)
                : null;
            // Only parapharmacy lines are checked against the usual margin; medicine lines still
            // store Habituelle but never get SousHabituelle.
            l.Statut = AnalyseMarge.Classer(l.PrixHt, l.Ppa, l.PrixVente, l.Net,
                l.Minimum, l.EstParapharmacie ? l.Habituelle : null, ratio);
        }
    }
}
