/*
 * Turns matched vignette lines into new stock entry lines attached to one entry. Each draft's
 * prices first go through VignettePriceReconciler, then NouvelleLigne builds the line with
 * defaults. The product id and name come from the resolved product when matching found one,
 * otherwise from the draft's reconstructed designation. NouvelleLigne is also public, so a line
 * can be created straight from raw values.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using System.Globalization;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

/// <summary>
/// Convertit les lignes de vignettes reconnues en ligne d'entrée produit (LigneEntreeSet) du stock.
/// Point d'entrée unique : Build(match, entreeId, prixHtSuitPrixVente) → List&lt;LigneEntreeSet&gt;.
/// </summary>
public static class VignetteMaterializer
{
    public static List<LigneEntreeSet> Build(MatchedVignettes match, int entreeId, bool prixHtSuitPrixVente)
    {
        ArgumentNullException.ThrowIfNull(match);
        // The output keeps the order of match.Lines, with one entry line per matched vignette.
        return match.Lines.Select(l => BuildLine(l, entreeId, prixHtSuitPrixVente)).ToList();
    }

    private static LigneEntreeSet BuildLine(VignetteLineMatch match, int entreeId, bool prixHtSuitPrixVente)
    {
        LigneVignetteDraft src = match.Source;
        VignettePriceReconciler.Prices prix = VignettePriceReconciler.Reconcile(src.Ppa, src.Shp, src.PrixVente);
        LigneEntreeSet ligne = NouvelleLigne(entreeId, src.Qte, src.Lot, src.Expiration, prix.Ppa, prix.Shp, prix.PrixVente, prixHtSuitPrixVente);
        if (match.Resolved is { } p)
        {
            ligne.ProduitId = p.Id;
            ligne.NomCommercial = p.NomCommercial;
        }
        else
        {
            // An unmatched line leaves ProduitId unset and carries only the designation built from
            // name, DCI, dosage, form and packaging.
            ligne.NomCommercial = src.DesignationComplete;
        }
        return ligne;
    }

    public static LigneEntreeSet NouvelleLigne(int entreeId, decimal qte, string lot, string expiration,
        decimal ppa, decimal shp, decimal prixVente, bool prixHtSuitPrixVente)
    {
        DateTime maintenant = DateTime.Now;

        // A quantity of zero or less becomes 1. Tax and discount start at 0, and both timestamps
        // share a single DateTime.Now reading.
        LigneEntreeSet ligne = new()
        {
            EntreeId = entreeId,
            CodeBarre = string.Empty,
            Qte = qte > 0 ? qte : 1m,
            Lot = lot ?? string.Empty,
            Expiration = ParseDate(expiration),
            Tva = 0m,
            Remise = 0m,
            CreatedAt = maintenant,
            LastModifiedAt = maintenant,
        };

        ligne.Shp = shp;
        ligne.Ppa = ppa;
        ligne.PrixVente = prixVente;
        // When the flag is set, PrixHt copies the selling price; otherwise it keeps its default.
        if (prixHtSuitPrixVente) ligne.PrixHt = prixVente;

        return ligne;
    }

    private static DateTime? ParseDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // The day-first dd/MM/yyyy format is tried first, so ambiguous slash dates read day before
        // month. The invariant fallback then accepts ISO YYYY-MM-DD, and anything else gives null.
        if (DateTime.TryParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return null;
    }
}
