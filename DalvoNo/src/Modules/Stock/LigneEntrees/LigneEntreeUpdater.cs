/*
 * Computes the derived amounts of a stock entry line (unit prices, discounts, margins and line
 * totals) from its quantity, prices, VAT rate and bonus settings. DependencyGraph states which
 * properties must be recomputed when another one changes. The constructor fills Functions with one
 * formula per computed property, and many of those formulas read other computed values. The
 * private helpers split the quantity into paid and free units according to TypeBonus, and the
 * discount work is skipped when the parent entry has IsRemiseGlobal set. Formules exposes the
 * formula table after forcing the singleton to be built.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.DependenciesUpdater;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public class LigneEntreeUpdater : PropertyUpdater<LigneEntreeSet>
{
    /// <summary>
    /// Shared instance; building it runs the constructor that fills Functions.
    /// </summary>
    public static LigneEntreeUpdater Instance { get; } = new LigneEntreeUpdater();

    /// <summary>
    /// Keys are properties and values are the properties that depend on them. The links also chain:
    /// Tva reaches TotalTva only through Tvaunitaire.
    /// </summary>
    protected override Dictionary<string, List<string>> DependencyGraph { get; } = new()
        {
            { "Qte", ["Remise", "TotalHt", "TotalPpa", "TotalVente", "TotalShp", "TotalTva", "TotalTtc", "TotalRemise", "TotalMargeTheorique", "TotalMargeReelle"] },
            { "PrixHt", ["Tvaunitaire", "PrixAchatTtc", "MargeTheorique", "TotalHt"] },
            { "PrixAchatTtc", [nameof(LigneEntreeSet.Remise), "Net", "TotalTtc"] },
            { "Ppa", ["PrixHt", "PrixVente", "MargeTheorique", "TotalPpa"] },
            { "PrixVente", ["MargeReelle", "TotalVente"] },
            { "Shp", ["PrixVente", "TotalShp"] },
            { "Tva", ["Tvaunitaire", "PrixAchatTtc"] },
            { "Tvaunitaire", ["TotalTva"] },
            { nameof(LigneEntreeSet.TypeBonus), ["Remise", "TotalHt", "TotalTva", "TotalTtc"] },
            { nameof(LigneEntreeSet.ValeurBonus), ["Remise", "TotalHt", "TotalTva", "TotalTtc"] },
            { nameof(LigneEntreeSet.Remise), ["Net", "TotalRemise"] },
            { "Net", ["MargeReelle", "MargeReellePourcent", "TotalNet"] },
            { "TotalTtc", ["TotalNet"] },
            { "TotalRemise", ["TotalNet"] },
            { "MargeTheorique", ["MargeTheoriquePourcent", "TotalMargeTheorique"] },
            { "MargeReelle", ["MargeReellePourcent", "TotalMargeReelle"] }
        };

    /// <summary>
    /// Example: Qte 12 with a 20% UG bonus gives 12 under a global discount and 12 / 1.2 = 10
    /// otherwise.
    /// </summary>
    public static decimal QteFacturee(LigneEntreeSet l) =>
        // Remise globale : les unités offertes (bonus UG.) portent elles
        // aussi la quote-part de la remise de la facture.
        RemiseGlobale(l) ? l.Qte : QteFactureeNette(l);

    // Quantité payée hors UG. : net des unités offertes.
    public static decimal QtePayeeHorsUg(LigneEntreeSet l) => QteFactureeNette(l);

    // Quantité couverte par l'achat seul (UG. déduites).
    private static decimal QteFactureeNette(LigneEntreeSet l) => l.TypeBonus switch
    {
        TypeBonus.UG_Pourcent => (1 + l.ValeurBonus) == 0 ? l.Qte : l.Qte / (1 + l.ValeurBonus),
        TypeBonus.UG_Qte => l.Qte - l.ValeurBonus,
        _ => l.Qte
    };

    // Valeur unitaire de la part UG. : ce que valent les unités offertes
    // au prix de facture unitaire TTC.
    //   Pourcent : N = Qte − Qte / (1 + %)
    //   Qte      : N = valeurBonus
    private static decimal RemiseUgUnitaire(LigneEntreeSet l) => l.TypeBonus switch
    {
        // N = Qte × % / (1 + %)
        TypeBonus.UG_Pourcent => (1 + l.ValeurBonus) == 0 ? 0 : l.ValeurBonus * l.PrixAchatTtc / (1 + l.ValeurBonus),
        // N = valeurBonus
        TypeBonus.UG_Qte => l.Qte == 0 ? 0 : l.ValeurBonus * l.PrixAchatTtc / l.Qte,
        _ => 0
    };

    public static Dictionary<string, Func<LigneEntreeSet, decimal>> Formules
    {
        get
        {
            // The constructor assigns Functions, so reading Instance first ensures the singleton,
            // and with it the table, exists before the table is returned.
            _ = Instance;
            return Functions;
        }
    }

    private static bool RemiseGlobale(LigneEntreeSet l) => l.Entree?.IsRemiseGlobal == true;

    /// <summary>
    /// Serves as the TotalRemise formula. Example without a global discount: Qte 12, 2 free units
    /// (UG_Qte) and PrixHt 100 give a rebate of 0 plus a bonus value of 200, so 200.
    /// </summary>
    private static decimal RemiseLigne(LigneEntreeSet l)
    {
        if (RemiseGlobale(l))
        {
            return 0;
        }

        // Remise imputée à la ligne : ristourne (+) et valeur UG. (+).
        return RistourneLigne(l) + ValeurUgLigne(l);
    }

    // Valeur UG. de la ligne : (Qte − QteFactureeNette) × PrixHt.
    // Positif si UG. (unités offertes), négatif si UF. (unités en moins).
    private static decimal ValeurUgLigne(LigneEntreeSet l) => Math.Round((l.Qte - QteFactureeNette(l)) * l.PrixHt, 2);

    // Remise ligne positive : ristourne % d'achat (= valeurBonus × PrixHt × Qte).
    private static decimal RistourneLigne(LigneEntreeSet l)
    {
        // Only Remise_Pourcent yields a rebate, for example 0.05 × 100 × 12 = 60.
        decimal ristourne = l.TypeBonus == TypeBonus.Remise_Pourcent
            ? l.ValeurBonus * l.PrixHt * l.Qte
            : 0;

        return Math.Round(ristourne, 2);
    }

    /// <summary>
    /// Gross HT on the full quantity, free units included; it is also the TotalHt formula.
    /// </summary>
    private static decimal HtBrut(LigneEntreeSet l) => Math.Round(l.Qte * l.PrixHt, 2);

    // TVA d'une ligne = TVA sur le HT net des UG. et de la ristourne.
    private static decimal TvaLigne(LigneEntreeSet l)
    {
        // Example: Qte 12 with 2 free units, PrixHt 100 and Tva 0.19 give htNet 1000 and a TVA of
        // 190, so TotalTtc = 1200 + 190 = 1390.
        decimal htNet = Math.Round(QteFactureeNette(l) * l.PrixHt, 2);
        decimal tva = Math.Round((htNet - RistourneLigne(l)) * l.Tva, 2);

        return tva;
    }

    public LigneEntreeUpdater()
    {
        // Some formulas read other computed properties (Remise reads PrixAchatTtc, Net reads
        // Remise), so those inputs must be current before the formula that reads them is
        // evaluated.
        Functions = new Dictionary<string, Func<LigneEntreeSet, decimal>>
            {
                { "Ppa", l => Math.Round(l.PrixVente - l.Shp,2) },
                { "Tvaunitaire", l => Math.Round(l.PrixHt * l.Tva,2) },
                { "PrixVente", l => Math.Round(l.Ppa + l.Shp,2) },
                { "PrixAchatTtc", l => Math.Round(l.PrixHt * (1 + l.Tva),2) },
                {
                    nameof(LigneEntreeSet.Remise), l =>
                    {
                        if (RemiseGlobale(l))
                        {
                            return 0;
                        }

                        // Per-unit discount in TTC. For Remise_Pourcent it is a percentage of
                        // PrixAchatTtc; otherwise it is the value of the free units spread over
                        // Qte, for example 2 × 119 / 12 = 19.83.
                        decimal unitaire = l.TypeBonus == TypeBonus.Remise_Pourcent
                            ? l.ValeurBonus * l.PrixAchatTtc
                            : RemiseUgUnitaire(l);

                        return Math.Round(unitaire, 2);
                    }
                },
                { "Net", l => Math.Round(l.PrixAchatTtc - l.Remise,2) },
                { "MargeTheorique", l => Math.Round(l.Ppa - l.PrixHt,2) },
                { "MargeTheoriquePourcent", l => Math.Round((l.Ppa - l.PrixHt) / (l.PrixHt == 0 ? 1 : l.PrixHt),4) },
                { "MargeReelle", l => Math.Round(l.PrixVente - l.Net,2) },
                { "MargeReellePourcent", l => l.Net == 0 ? 0 : l.MargeReelle / l.Net },
                { "TotalHt", HtBrut },
                { "TotalMargeReelle", l => Math.Round(l.Qte * l.MargeReelle,2) },
                { "TotalMargeTheorique", l => Math.Round(l.Qte * l.MargeTheorique,2) },
                { "TotalNet", l => Math.Round(l.TotalTtc - l.TotalRemise,2) },
                { "TotalPpa", l => Math.Round(l.Qte * l.Ppa,2) },
                { "TotalRemise", RemiseLigne },
                { "TotalShp", l => Math.Round(l.Qte * l.Shp,2) },
                { "TotalTtc", l => Math.Round(HtBrut(l) + TvaLigne(l),2) },
                { "TotalTva", TvaLigne },
                { "TotalVente", l => Math.Round(l.Qte * l.PrixVente, 2) }
            };
    }
}
