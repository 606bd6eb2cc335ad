/*
 * Turns per-supplier rows that are already loaded into a written summary. Totals and the ten
 * largest debts are added as data lines, then threshold checks add findings and recommendations to
 * a SyntheseBuilder whose result is returned. The checks run in a fixed order: empty input, no
 * debt, debt on goods already sold, share of shelf stock unpaid, then suppliers whose whole stock
 * is unpaid. Only the first two can stop early. The thresholds are public constants, so the tiers
 * can be changed in one place.
 */
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.StockNonPaye;

/// <summary>
/// Synthèse automatique de l'écran « Stock non payé » : ventile la valeur du
/// stock encore dû aux fournisseurs — phrase dirigée + constats chiffrés.
/// Ne touche pas à la connexion : travaille sur les lignes déjà chargées.
/// </summary>
public static class StockNonPayeSynthese
{
    /// <summary>Part de marchandise déjà vendue (dette hors stock) à partir
    /// de laquelle on signale le manque à gagner rotation.</summary>
    public const double PartHorsStockAlerte = 50;
    /// <summary>
    /// Lower tier for the sold-goods share: a share from 20 up to just under 50 gives an Attention
    /// with a plain recommendation, and anything below 20 gives only an Info.
    /// </summary>
    public const double PartHorsStockAttention = 20;

    /// <summary>Part du stock en rayon restant à payer ; au-delà, on pointe
    /// une rotation de stock insuffisante.</summary>
    public const double PctNonPayeFort = 80;
    /// <summary>
    /// Share of unpaid shelf stock at or below which the finding is positive; between this value
    /// and PctNonPayeFort the finding is a neutral Info.
    /// </summary>
    public const double PctNonPayeSain = 30;

    /// <summary>Seuil au-delà duquel une enseigne est citée dans la répartition.</summary>
    public const double PartFournisseurSignificative = 5;

    /// <summary>
    /// Builds the whole summary from the rows; a null list is treated as empty and null entries are
    /// dropped.
    /// </summary>
    public static SyntheseResultat Construire(System.Collections.Generic.IReadOnlyList<StockNonPayeRow> rows)
    {
        var b = new SyntheseBuilder();
        var data = (rows ?? new System.Collections.Generic.List<StockNonPayeRow>())
            .Where(r => r != null).ToList();

        var totalStock = data.Sum(r => r.ValeurStockAchat);
        var totalDette = data.Sum(r => r.Dette);
        var totalNonPaye = data.Sum(r => r.StockNonPaye);
        var totalHorsStock = data.Sum(r => r.DetteHorsStock);

        // Zero or negative totals on both sides count as nothing to analyse, so the output is a
        // single Info line; for example, one row with stock 0 and debt 0 ends here.
        if (data.Count == 0 || (totalStock <= 0 && totalDette <= 0))
        {
            b.Info("Ni stock rattaché à un fournisseur, ni dette fournisseur : rien à analyser.");
            return b.Construire();
        }

        var partNonPaye = Fmt.Part(totalNonPaye, totalStock);
        var partHorsStock = Fmt.Part(totalHorsStock, totalDette);
        var nbAvecStockNonPaye = data.Count(r => r.StockNonPaye > 0);

        b.Donnee("Stock en rayon (prix d'achat net)", Fmt.Da(totalStock))
         .Donnee("Total des dettes fournisseurs", Fmt.Da(totalDette))
         .Donnee("Stock non payé", Fmt.Da(totalNonPaye))
         .Donnee("Part du stock non payée", Fmt.Pct(partNonPaye))
         .Donnee("Dette hors stock (marchandise déjà vendue)", Fmt.Da(totalHorsStock) + " (" + Fmt.Pct(partHorsStock) + " des dettes)")
         .Donnee("Fournisseurs avec du stock non payé", Fmt.N(nbAvecStockNonPaye));

        // Only suppliers with unpaid stock or debt on sold goods qualify, and the ten with the
        // largest debt each get a detail line.
        var top = data.Where(r => r.StockNonPaye > 0 || r.DetteHorsStock > 0)
                      .OrderByDescending(r => r.Dette)
                      .Take(10);
        foreach (var r in top)
            b.Donnee("Fournisseur " + r.Fournisseur,
                     $"stock {Fmt.Da(r.ValeurStockAchat)}, dette {Fmt.Da(r.Dette)}, non payé {Fmt.Da(r.StockNonPaye)} ({Fmt.Pct(r.PctNonPaye)}), hors stock {Fmt.Da(r.DetteHorsStock)}");

        // Reaching this point with no debt means stock is positive, because of the guard above.
        // Everything on the shelf is paid, so the later checks are skipped.
        if (totalDette <= 0)
        {
            b.Positif("Tout le stock en rayon (" + Fmt.Da(totalStock) + " au prix d'achat) est payé : aucune dette fournisseur.");
            return b.Construire();
        }

        if (totalHorsStock > 0)
        {
            var cites = data.Where(r => r.DetteHorsStock > 0)
                            .OrderByDescending(r => r.DetteHorsStock)
                            .Select(r => r.Fournisseur + " (" + Fmt.Da(r.DetteHorsStock) + ")");
            var msg = $"{Fmt.Da(totalHorsStock)} de dettes ({Fmt.Pct(partHorsStock)}) portent sur de la marchandise déjà vendue, surtout chez {Fmt.Liste(cites, 3)}.";
            // The severity follows the sold-goods share: for example, 55 meets the alert tier of
            // 50, 35 meets the attention tier of 20, and 10 stays an Info.
            if (partHorsStock >= PartHorsStockAlerte)
                b.Alerte(msg)
                 .Recommander("Consacrer en priorité l'encaissement des ventes au règlement de ces fournisseurs : l'argent de cette marchandise est déjà rentré en caisse.", true);
            else if (partHorsStock >= PartHorsStockAttention)
                b.Attention(msg)
                 .Recommander("Planifier un versement à ces fournisseurs sur les prochaines recettes : cette marchandise a déjà été vendue.");
            else
                b.Info(msg);
        }
        else
        {
            b.Positif("Toute la dette fournisseurs (" + Fmt.Da(totalDette) + ") est couverte par du stock encore en rayon.");
        }

        // Skipped when there is no stock, since the unpaid share has no base then; otherwise 85
        // gives an Attention, 25 a positive note and 50 an Info.
        if (totalStock > 0)
        {
            if (partNonPaye >= PctNonPayeFort)
                b.Attention($"{Fmt.Pct(partNonPaye)} du stock en rayon ({Fmt.Da(totalNonPaye)} sur {Fmt.Da(totalStock)}) n'est pas encore payé.")
                 .Recommander("Limiter les nouvelles commandes aux produits qui tournent et vérifier dans « Stock & Péremption » que ce stock non payé ne contient pas de lots qui dorment.");
            else if (partNonPaye <= PctNonPayeSain)
                b.Positif($"Seulement {Fmt.Pct(partNonPaye)} du stock en rayon reste à payer ({Fmt.Da(totalNonPaye)}).");
            else
                b.Info(Fmt.Pct(partNonPaye) + " du stock en rayon (" + Fmt.Da(totalNonPaye) + ") n'est pas encore payé.");
        }

        // Keeps suppliers whose unpaid amount covers their whole stock and who hold at least
        // PartFournisseurSignificative of the total unpaid. Requiring stock above zero keeps out
        // suppliers with no stock, which would otherwise pass as 0 ≥ 0.
        var gros = data.Where(r => r.ValeurStockAchat > 0
                                    && r.StockNonPaye >= r.ValeurStockAchat
                                    && Fmt.Part(r.StockNonPaye, totalNonPaye) >= PartFournisseurSignificative)
                       .OrderByDescending(r => r.StockNonPaye)
                       .ToList();
        if (gros.Count > 0)
            b.Info("Stock entièrement non payé chez "
                   + Fmt.Liste(gros.Select(r => r.Fournisseur + " (" + Fmt.Da(r.StockNonPaye) + ")"), 3)
                   + ".")
             .Recommander("Avant de renouveler une commande chez ces fournisseurs, négocier un délai de paiement ou verser un acompte : tout leur stock en rayon est encore dû.");

        return b.Construire();
    }
}
