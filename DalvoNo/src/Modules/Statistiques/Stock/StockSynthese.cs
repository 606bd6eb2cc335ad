/*
 * Builds an automatic French-language stock summary from KPI totals and three line lists: expiry
 * lots, products out of stock, and dormant products. Null inputs become empty collections. When
 * everything is empty, the summary is a single info message. Otherwise Construire computes the
 * values, records data rows and top-5 listings, then calls the expiry, shortage and dormant
 * analyses in that order. Each analysis appends alerts, warnings, positive notes or info lines and
 * recommendations to the same SyntheseBuilder, and b.Construire() turns that builder into the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Stock;

/// <summary>Synthèse automatique de l'état du stock : péremption, ruptures et dormants.</summary>
public static class StockSynthese
{
    /// <summary>
    /// A lot that is not yet expired counts as imminent when JoursRestants is at or below this
    /// value: 30 days left qualifies, 31 does not.
    /// </summary>
    public const int PeremptionImminenteJours = 30;
    /// <summary>
    /// Compared with Fmt.Part(valeurProche, valeurStock); at or above it, the near-expiry line
    /// becomes an Attention with a recommendation instead of an Info.
    /// </summary>
    public const double PartProchePeremptionForte = 5d;
    /// <summary>
    /// Same comparison for the dormant value share; at or above it, the dormant line is raised from
    /// Info to Attention.
    /// </summary>
    public const double PartDormantForte = 15d;
    /// <summary>
    /// A shortage count at or above this value is reported as an Alerte with a restocking
    /// recommendation rather than an Attention.
    /// </summary>
    public const int RupturesNombreuses = 20;
    /// <summary>
    /// A list count reaching this value is worded as a lower bound ("Au moins", "au moins, liste
    /// plafonnée") in the shortage and dormant texts.
    /// </summary>
    public const int PlafondListe = 100;

    public static SyntheseResultat Construire(
        StockKpis kpis,
        IReadOnlyList<LotPeremption> peremption,
        IReadOnlyList<RuptureLigne> ruptures,
        IReadOnlyList<DormantLigne> dormants)
    {
        var b = new SyntheseBuilder();
        // Replacing nulls with empty instances lets every later Count, Where and Sum run without
        // null checks.
        kpis ??= new StockKpis();
        peremption ??= new List<LotPeremption>();
        ruptures ??= new List<RuptureLigne>();
        dormants ??= new List<DormantLigne>();

        // Stock counts as empty only when there are no references, a cost value of zero or less,
        // and all three lists are empty.
        if (kpis.NbReferences == 0 && kpis.ValeurCout <= 0m && peremption.Count == 0
            && ruptures.Count == 0 && dormants.Count == 0)
        {
            b.Info("Aucun stock enregistré pour l'instant : rien à analyser.");
            return b.Construire();
        }

        var valeurStock = kpis.ValeurCout;
        // The lots are split into expired and not expired; imminent lots are a subset of aClasser,
        // so they are also counted in the near-expiry totals.
        var perimes = peremption.Where(l => l.EstPerime).ToList();
        var aClasser = peremption.Where(l => !l.EstPerime).ToList();
        var imminents = aClasser.Where(l => l.JoursRestants <= PeremptionImminenteJours).ToList();

        // With no expired lines, the KPI total is used instead: an empty list with
        // kpis.ValeurPerimes = 500 gives valeurPerimee 500 while the reported lot count stays 0.
        var valeurPerimee = perimes.Count > 0 ? perimes.Sum(l => l.Valeur) : kpis.ValeurPerimes;
        var valeurProche = aClasser.Count > 0 ? aClasser.Sum(l => l.Valeur) : kpis.ValeurProchePeremption;
        var valeurImminente = imminents.Sum(l => l.Valeur);
        var valeurDormant = dormants.Sum(d => d.Valeur);

        b.Donnee("Valeur du stock (coût)", Fmt.Da(valeurStock))
            .Donnee("Valeur du stock (vente)", Fmt.Da(kpis.ValeurVente))
            .Donnee("Références en stock", Fmt.N(kpis.NbReferences))
            .Donnee("Lots périmés en stock", $"{Fmt.Pluriel(perimes.Count, "lot")}, {Fmt.Da(valeurPerimee)}")
            .Donnee("Lots proches de la péremption", $"{Fmt.Pluriel(aClasser.Count, "lot")}, {Fmt.Da(valeurProche)}")
            .Donnee($"Lots périmant sous {PeremptionImminenteJours} jours", $"{Fmt.Pluriel(imminents.Count, "lot")}, {Fmt.Da(valeurImminente)}")
            .Donnee("Produits demandés en rupture", Fmt.N(ruptures.Count))
            .Donnee("Stock dormant (sans vente sur 90 j)", $"{Fmt.Pluriel(dormants.Count, "produit")}, {Fmt.Da(valeurDormant)}");

        // The five most valuable expired lots each get their own data row; the same top-5 pattern
        // follows for shortages by units sold and for dormants by value.
        var top = perimes.OrderByDescending(x => x.Valeur).Take(5);
        foreach (var l in top)
            b.Donnee($"Périmé : {l.Produit} (lot {l.Lot})", $"{Fmt.N(l.Qte)} boîtes, {Fmt.Da(l.Valeur)}, expiré le {l.ExpirationStr}");

        foreach (var r in ruptures.OrderByDescending(x => x.UnitesVendues30J).Take(5))
            b.Donnee("Rupture : " + r.Produit, Fmt.N(r.UnitesVendues30J) + " vendus sur 30 j");

        foreach (var d in dormants.OrderByDescending(x => x.Valeur).Take(5))
            b.Donnee("Dormant : " + d.Produit, Fmt.Da(d.Valeur) + ", dernière vente : " + d.DerniereVenteStr);

        // The three expiry values are passed as a tuple and unpacked again inside
        // AnalysePeremption.
        AnalysePeremption(b, kpis, perimes, aClasser, imminents, indicators: (valeurPerimee, valeurProche, valeurImminente), valeurStock);
        AnalyseRuptures(b, ruptures);
        AnalyseDormants(b, dormants, valeurDormant, valeurStock);
        return b.Construire();
    }

    // ------ péremption ------

    private static void AnalysePeremption(SyntheseBuilder b, StockKpis kpis, List<LotPeremption> perimes,
        List<LotPeremption> aClasser, List<LotPeremption> imminents,
        (decimal perimee, decimal proche, decimal imminente) indicators, decimal valeurStock)
    {
        var (valeurPerimee, valeurProche, valeurImminente) = indicators;

        // Either condition triggers the alert, so an expired value coming only from the KPIs still
        // raises it, just without the lot and product detail.
        if (valeurPerimee > 0m || perimes.Count > 0)
        {
            // The share of stock is left out when the stock value is zero or negative.
            var part = valeurStock > 0m
                ? $", soit {Fmt.Pct(Fmt.Part(valeurPerimee, valeurStock))} du stock"
                : "";
            // Lots are grouped by product so that a product with several expired lots is named
            // once, ranked by its total expired value.
            var noms = perimes.GroupBy(l => l.Produit).OrderByDescending(g => g.Sum(l => l.Valeur)).Select(g => g.Key);
            var preuve = perimes.Count > 0
                ? $" : {Fmt.Pluriel(perimes.Count, "lot")} ({Fmt.Liste(noms, 3)})"
                : "";
            b.Alerte($"{Fmt.Da(valeurPerimee)} de produits périmés sont encore en stock{preuve}{part}.")
                .Recommander("Retirer aujourd'hui les lots périmés du rayon, demander un retour ou un avoir au fournisseur, puis les sortir du stock comme périmés pour qu'ils ne puissent plus être vendus.", prioritaire: true);
        }
        else
        {
            b.Positif("Aucun lot périmé en stock.");
        }

        if (imminents.Count > 0)
        {
            var noms = imminents.GroupBy(l => l.Produit).OrderByDescending(g => g.Sum(l => l.Valeur)).Select(g => g.Key);
            // The verb agrees with the count: "périme" for one lot, "périment" for more.
            b.Alerte($"{Fmt.Pluriel(imminents.Count, "lot")} {(imminents.Count > 1 ? "périment" : "périme")} dans les {PeremptionImminenteJours} prochains jours ({Fmt.Da(valeurImminente)}) : {Fmt.Liste(noms, 3)}.")
                .Recommander($"Écouler en priorité les lots qui périment sous {PeremptionImminenteJours} jours : les servir en premier, les mettre en avant au comptoir et proposer au fournisseur un échange ou un retour avant l'échéance.", prioritaire: true);
        }

        // valeurProche covers every non-expired lot, imminent ones included, so this line overlaps
        // the imminent alert above.
        if (valeurProche > 0m)
        {
            var partProche = Fmt.Part(valeurProche, valeurStock);
            var cadreProche = Fmt.Da(valeurProche) + " de stock approche de la péremption (" + Fmt.Pluriel(aClasser.Count, "lot")
                              + (valeurStock > 0m ? $", {Fmt.Pct(partProche)} du stock)." : ").");
            // Escalation requires a positive stock value, so with zero stock the near-expiry line
            // is only informational.
            if (valeurStock > 0m && partProche >= PartProchePeremptionForte)
                b.Attention(cadreProche)
                 .Recommander("Réduire les quantités commandées sur les produits qui reviennent souvent dans la liste de péremption : trop de stock pour leur rythme de vente.");
            else
                b.Info(cadreProche);
        }

        // Checked only when both values are positive, so missing sale prices do not raise this
        // alert.
        if (kpis.ValeurCout > 0m && kpis.ValeurVente > 0m && kpis.ValeurVente < kpis.ValeurCout)
        {
            b.Alerte($"Le stock vaut moins au prix de vente ({Fmt.Da(kpis.ValeurVente)}) qu'au prix d'achat ({Fmt.Da(kpis.ValeurCout)}).")
                .Recommander("Contrôler les prix de vente et les prix d'achat nets saisis sur les dernières entrées : des lots sont valorisés au-dessus de leur prix de vente.", prioritaire: true);
        }
    }

    // ------ ruptures ------

    private static void AnalyseRuptures(SyntheseBuilder b, IReadOnlyList<RuptureLigne> ruptures)
    {
        // An empty list produces a positive note and returns with no recommendation.
        if (ruptures.Count == 0)
        {
            b.Positif("Aucun produit vendu ces 30 derniers jours n'est en rupture.");
            return;
        }

        var nombreux = ruptures.Count >= RupturesNombreuses;
        var prioritaires = ruptures.OrderByDescending(r => r.UnitesVendues30J).Take(5).ToList();
        var nomsPrioritaires = Fmt.Liste(prioritaires.Take(3).Select(r => r.Produit + " (" + Fmt.N(r.UnitesVendues30J) + " vendus sur 30 j)"), 3);
        // Lists the top three sellers among the five highest; for example, 120 shortages gives "Au
        // moins 120 produits …".
        var cadreRupture = $"{(ruptures.Count >= PlafondListe ? "Au moins " : "")}{Fmt.Pluriel(ruptures.Count, "produit")} vendus ces 30 derniers jours sont en rupture, dont {nomsPrioritaires}.";
        // A single shortage replaces the plural wording ("dont") with a singular sentence.
        if (ruptures.Count == 1)
            cadreRupture = $"1 produit vendu ces 30 derniers jours est en rupture : {nomsPrioritaires}.";

        if (nombreux)
            b.Alerte(cadreRupture)
                .Recommander("Revoir le réassort : trop de produits demandés sont à zéro. Commander d'abord ceux qui se vendent le plus et relever leur seuil de réapprovisionnement.");
        else
            b.Attention(cadreRupture);

        // Added for any non-empty list, whether the shortage message was an alert or an attention,
        // naming products ordered by units sold over 30 days.
        b.Recommander("Commander en priorité " + Fmt.Liste(ruptures.OrderByDescending(r => r.UnitesVendues30J).Select(r => r.Produit), 5) + ".");

        // Negative quantities appear only among the shortage lines, and each one gets its own
        // inventory recommendation.
        var enNegatif = ruptures.Where(r => r.QteStock < 0m).ToList();
        if (enNegatif.Count > 0)
            b.Attention($"{Fmt.Pluriel(enNegatif.Count, "produit")} en stock négatif ({Fmt.Liste(enNegatif.Select(r => r.Produit), 3)}) : des ventes ont été faites sans entrée correspondante.")
             .Recommander("Saisir les entrées manquantes ou recompter ces produits par un inventaire : un stock négatif fausse la valeur du stock et le réassort.");
    }

    // ------ dormants ------

    private static void AnalyseDormants(SyntheseBuilder b, IReadOnlyList<DormantLigne> dormants, decimal valeurDormant, decimal valeurStock)
    {
        // The whole section is skipped, with no positive note, when the dormant value is zero or
        // less, even if dormant lines exist.
        if (valeurDormant <= 0m)
            return;

        var part = Fmt.Part(valeurDormant, valeurStock);
        // A null DerniereVente means the product was never sold.
        var jamaisVendus = dormants.Count(d => d.DerniereVente is null);
        var detail = Fmt.Da(valeurDormant) + " de stock dort sans vente depuis 90 jours"
                     + (dormants.Count >= PlafondListe ? " (au moins, liste plafonnée)" : "")
                     + (valeurStock > 0m ? $", soit {Fmt.Pct(part)} du stock" : "")
                     + " ; les plus lourds : " + Fmt.Liste(dormants.OrderByDescending(d => d.Valeur).Take(3).Select(d => $"{d.Produit} ({Fmt.Da(d.Valeur)})"), 3)
                     + (jamaisVendus > 1 ? $". {Fmt.Pluriel(jamaisVendus, "produit")} n'ont jamais été vendus." : jamaisVendus == 1 ? ". 1 produit n'a jamais été vendu." : ".");

        if (valeurStock > 0m && part >= PartDormantForte)
            b.Attention(detail);
        else
            b.Info(detail);

        // This recommendation is added whenever the section runs, whatever the severity.
        b.Recommander("Proposer les plus gros dormants en échange à une autre officine ou en retour au fournisseur, et ne plus les recommander tant qu'ils ne se vendent pas.");
    }
}
