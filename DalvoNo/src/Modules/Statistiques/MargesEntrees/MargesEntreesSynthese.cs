/*
 * Turns already evaluated entry lines and per-supplier rows into the summary for the entry-margins
 * tab. It counts the lines in each margin status, sums the loss and the shortfall, then feeds data
 * points, alerts, warnings, recommendations and a possible positive note into a SyntheseBuilder in
 * a fixed order. Null collections count as empty, and an empty line set produces a single info
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Produits.Marges;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.MargesEntrees;

/// <summary>
/// La synthèse que l'assistant lit en tête de l'onglet « Marges des entrées » : l'essentiel en une
/// phrase avant le détail des lots.
/// </summary>
public static class MargesEntreesSynthese
{
    /// <summary>Part de lots en anomalie (en %) à partir de laquelle un fournisseur est signalé.</summary>
    public const decimal PartDeriveFournisseur = 30m;

    /// <summary>Lots vendus par un fournisseur avant de juger son taux d'anomalies.</summary>
    public const int LotsMinimumFournisseur = 5;

    /// <summary>
    /// The scope text appears only in the empty-period message, in parentheses when it is not null;
    /// a product count of zero adds the recommendation to set minimum margins.
    /// </summary>
    public static SyntheseResultat Construire(
        IReadOnlyCollection<LigneMargeEntree> lignes,
        IReadOnlyList<MargeFournisseurRow> fournisseurs,
        int nbProduitsAvecMinimum,
        string? perimetre)
    {
        var b = new SyntheseBuilder();
        var total = lignes ?? new List<LigneMargeEntree>();

        // The early return skips all data points and checks, so an empty period shows only the
        // info line.
        if (total.Count == 0)
        {
            b.Info("Aucun lot entré par un fournisseur sur la période" + (perimetre == null ? "." : $" ({perimetre})."));
            return b.Construire();
        }

        var perte = total.Where(l => l.Statut == StatutMarge.Negative).ToList();
        var sansMarge = total.Count(l => l.Statut == StatutMarge.Nulle);
        var sousMini = total.Count(l => l.Statut == StatutMarge.SousMinimum);
        var sousNorme = total.Count(l => l.Statut == StatutMarge.SousHabituelle);
        var inconnu = total.Count(l => l.Statut == StatutMarge.CoutInconnu);

        // Le montant réellement perdu : ce que les lots à perte ont rapporté, à la baisse.
        var perdu = perte.Sum(l => -l.MargeReelleLot);
        var manque = total.Sum(l => l.ManqueAGagner);

        // Only loss lots that still have stock feed the repricing recommendation; when none
        // remain, the recommendation is left out.
        var bradesEncoreEnStock = perte.Where(l => l.QteStock > 0).ToList();

        // These six data points are added every time there are lines, even when a count is zero.
        b.Donnee("Lots analysés", Fmt.N(total.Count))
         .Donnee("Vendus à perte", Fmt.N(perte.Count))
         .Donnee("Sans marge", Fmt.N(sansMarge))
         .Donnee("Sous le minimum fixé", Fmt.N(sousMini))
         .Donnee("Sous la marge habituelle", Fmt.N(sousNorme))
         .Donnee("Manque à gagner", Fmt.Da(manque));

        if (perte.Count > 0)
        {
            // The loss adds each loss lot's margin with its sign reversed, so margins of -200 and
            // -50 give 250.
            b.Alerte($"{Fmt.Pluriel(perte.Count, "lot vendu", "lots vendus")} sous le prix de revient — {Fmt.Da(perdu)} perdus si tout est vendu à ce prix.");
            // Product names are deduplicated before listing, so two loss lots of one product name
            // it once.
            if (bradesEncoreEnStock.Count > 0)
                b.Recommander(
                    $"Corriger le prix de vente des {Fmt.N(bradesEncoreEnStock.Count)} lot(s) à perte encore en stock " +
                    $"(écran Lots ▸ « Modifier la ligne d'entrée ») : {Fmt.Liste(bradesEncoreEnStock.Select(l => l.Produit).Distinct(), 5)}.",
                    prioritaire: true);
        }

        if (sansMarge > 0)
        {
            b.Attention($"{Fmt.Pluriel(sansMarge, "lot entré", "lots entrés")} au prix coûtant : aucune marge — souvent un prix de vente recopié du prix d'achat.");
        }

        if (sousMini > 0)
        {
            b.Attention($"{Fmt.Pluriel(sousMini, "lot", "lots")} sous le minimum que vous avez fixé.");
        }

        if (sousNorme > 0)
        {
            b.Info($"{Fmt.Pluriel(sousNorme, "lot", "lots")} de parapharmacie nettement sous leur marge habituelle — hausse du prix d'achat non répercutée, ou prix de vente aligné sur un ancien lot.");
        }

        // A supplier is flagged only when both thresholds are met: 2 anomalies in 6 lots (about 33
        // %) qualifies, but 2 in 4 does not because of the lot minimum. Take(3) keeps the first
        // three in the order received.
        var deviants = (fournisseurs ?? new List<MargeFournisseurRow>())
            .Where(f => f.NbLots >= LotsMinimumFournisseur && f.PartAnomalies >= PartDeriveFournisseur)
            .Take(3)
            .ToList();
        foreach (var f in deviants)
        {
            b.Attention($"{f.Fournisseur} : {Fmt.Pct(f.PartAnomalies)} des lots en anomalie ({Fmt.N(f.NbAnomalies)} sur {Fmt.N(f.NbLots)}) — vérifier ses prix d'achat.");
        }

        if (nbProduitsAvecMinimum == 0)
        {
            b.Recommander("Aucune marge minimum n'est fixée : saisissez-les dans Parapharmacie ▸ colonne « Marge min. % » pour être alerté dès la saisie d'une entrée.");
        }

        if (inconnu > 0)
        {
            b.Info($"{Fmt.Pluriel(inconnu, "lot", "lots")} sans prix d'achat ni prix de revient : leur marge ne peut pas être jugée.");
        }

        // Lots with an unknown cost do not block the positive note, because only the four anomaly
        // counts are checked.
        if (perte.Count + sansMarge + sousMini + sousNorme == 0)
            b.Positif("Aucune marge anormale sur la période : tous les lots sont vendus au-dessus de leur coût et de leur référence.");

        return b.Construire();
    }
}
