/*
 * Defines the view-side records for data-quality controls: an anomaly row, a set of completeness
 * counters, and a fixed glossary of business terms. Anomalie and Completude keep raw numbers in
 * settable properties. Their computed string properties format those numbers again on every read,
 * using the current culture. Glossaire is one shared list, built once when the class is first
 * used.
 */
namespace DalvoNo.Modules.Statistiques.Controles;

/// <summary>Une anomalie de contrôle.</summary>
public class Anomalie
{
    /// <summary>
    /// Description is not a constructor argument, so it stays null until it is assigned separately.
    /// </summary>
    public Anomalie(string type, string gravite, int compte, decimal montant)
        => (Type, Gravite, Compte, Montant) = (type, gravite, compte, montant);

    public string Type { get; set; }
    public string Description { get; set; }
    public int Compte { get; set; }
    /// <summary>Montant de l'anomalie — 0 pour les anomalies sans impact monétaire (affiché « — »).</summary>
    public decimal Montant { get; set; }
    /// <summary>
    /// Zero is shown as a dash instead of 0.00 DA. Any other value, negative ones included, uses N2
    /// with two decimals, so 1234.5 gives 1,234.50 DA under an English culture.
    /// </summary>
    public string MontantStr => Montant == 0 ? "—" : $"{Montant:N2} DA";
    public string Gravite { get; set; }
    /// <summary>
    /// The comparison is ordinal and case-sensitive: only the exact text Haute sets this flag, so
    /// haute or HAUTE would not.
    /// </summary>
    public bool EstHaute => Gravite == "Haute";
    public string CompteStr => $"{Compte:N0}";
}

/// <summary>Complétude des données — où il manque des infos pour fiabiliser les analyses.</summary>
public class Completude
{
    public string PremiereVente { get; set; }
    public string DerniereVente { get; set; }
    public int NbJoursAvecVentes { get; set; }
    public int NbProduitsNonClasses { get; set; }
    public int NbVentesSansEmploye { get; set; }
    public int NbSessionsNonCloturees { get; set; }
    /// <summary>
    /// Each of these string properties applies N0, a whole number with thousands separators, so
    /// 12345 shows as 12,345 under an English culture.
    /// </summary>
    public string NbJoursStr => $"{NbJoursAvecVentes:N0}";
    public string NbProduitsNonClassesStr => $"{NbProduitsNonClasses:N0}";
    public string NbVentesSansEmployeStr => $"{NbVentesSansEmploye:N0}";
    public string NbSessionsNonClotureesStr => $"{NbSessionsNonCloturees:N0}";
}

/// <summary>Terme métier et sa définition.</summary>
public class GlossaireKpi
{
    public string Terme { get; set; }
    public string Definition { get; set; }
}

public static class Glossaire
{
    /// <summary>
    /// The list is created once by the static initializer and exposed read-only. The 80 % and 95 %
    /// thresholds in the Classe ABC entry are the same ones the category breakdowns in
    /// StatistiquesRepository apply.
    /// </summary>
    public static IReadOnlyList<GlossaireKpi> Items { get; } = new List<GlossaireKpi>
    {
        new() { Terme = "CA net", Definition = "Somme des montants nets des lignes de vente (TotalVente), tous canaux retail (libre, CHIFA, préparation)." },
        new() { Terme = "Marge", Definition = "CA net − coût d'achat figé à la vente (PrixAchat × quantité). Réconcilie à la marge du journal." },
        new() { Terme = "Taux de marge", Definition = "Marge / CA net, en pourcentage." },
        new() { Terme = "TVA collectée", Definition = "TVA facturée sur les ventes (médicament au taux daté DimParametreFiscal, parapharmacie au taux paramétré)." },
        new() { Terme = "TVA déductible", Definition = "TVA payée aux fournisseurs sur les achats (FaitAchats), nette des avoirs." },
        new() { Terme = "TVA nette (G50)", Definition = "TVA collectée − TVA déductible. Positif = à payer ; négatif = crédit de TVA reportable." },
        new() { Terme = "Droit de timbre", Definition = "Timbre fiscal sur les ventes au comptant en espèces (barème LF 2025, sans plafond). Paiements électroniques exonérés." },
        new() { Terme = "Écart de caisse", Definition = "Montant réel compté − montant théorique à la clôture de session. Négatif = manquant ; positif = excédent." },
        new() { Terme = "Valeur du stock", Definition = "Σ (quantité en stock × coût net du lot) ; au prix de vente pour la valeur potentielle." },
        new() { Terme = "Classe ABC", Definition = "Pareto : A = produits cumulant 80 % du CA, B jusqu'à 95 %, C le reste." },
        new() { Terme = "Rotation × marge (BCG)", Definition = "Étoiles (rotation+marge forts), Vaches à lait (rotation forte/marge faible), Dilemmes, Poids morts — seuils = médiane." },
        new() { Terme = "Cross-sell", Definition = "Part des ventes contenant à la fois un médicament et un produit de parapharmacie." },
        new() { Terme = "DSO / DPO", Definition = "Délai moyen d'encaissement clients / de paiement fournisseurs (différé — nécessite un grand-livre auxiliaire daté)." },
    };
}
