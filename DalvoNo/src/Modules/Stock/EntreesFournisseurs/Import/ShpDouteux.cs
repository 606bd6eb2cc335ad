using System.Globalization;

using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Douteuse = l'OCR a peut-être mal lu, l'utilisateur doit vérifier avant validation.
/// Trois signaux : le Shp ne fait pas partie du barème (la décimale a sauté), le produit
/// n'est pas un médicament, ou il diffère de celui du dernier achat de ce produit.
/// </summary>
public static class ShpDouteux
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Le motif, ou null si rien n'est douteux.
    /// <paramref name="lu"/> est le montant brut de la facture, <paramref name="retenu"/> celui
    /// que l'utilisateur validera (ramené au barème par l'OCR, éventuellement édité).
    /// </summary>
    public static string? Raisons(decimal lu, decimal retenu, ContexteShp? contexte)
    {
        List<string> raisons = [];

        // The raw reading is checked, not the kept value, so an on-scale entry by the user does
        // not hide that the OCR was off-scale.
        if (!ShpReconciler.AllowedValues.Contains(lu))
            raisons.Add($"Lu « {Nombre(lu)} » sur la facture, ramené à {Montant(retenu)} : la décimale a pu être perdue.");

        // Only an explicit false flags the line, because an unknown type (null) raises nothing. A
        // SHP of 0 on a non-medicine is not flagged either.
        if (contexte is { EstMedicament: false } && retenu > 0m)
            raisons.Add("Ce produit n'est pas un médicament : il ne porte normalement pas de SHP.");

        // Compared with the kept value, so the warning goes away once the user enters the previous
        // SHP.
        if (contexte?.DernierShp is { } dernier && dernier != retenu)
            raisons.Add($"Dernier achat de ce produit{(contexte.DernierAchat is { } d ? $" (le {d:dd/MM/yyyy})" : string.Empty)} : SHP {Montant(dernier)}.");

        // One reason per line. Callers can test for null to mean the line is fine.
        return raisons.Count > 0 ? string.Join("\n", raisons) : null;
    }

    /// <summary>
    /// Somme des SHP (qté × SHP) contre le « Total SHP » imprimé en fin de page.
    /// Filet séparé des raisons par ligne : au niveau du total, un OCR qui a perdu la virgule
    /// partout donne un écart énorme (8 lignes à 0,25 lues 25, somme 200 au lieu de 2,00).
    /// </summary>
    public static string? EcartTotal(IEnumerable<LigneEntreeSet> lignes, decimal totalImprime)
    {
        // A total of zero or below is treated as not printed or not read, so no check is made.
        if (totalImprime <= 0m)
            return null;
        // Each line is rounded to the cent before summing, to match a printed total built from
        // rounded line amounts.
        decimal somme = lignes.Sum(l => Math.Round(l.Qte * l.Shp, 2));
        // The tolerance is under one cent. With 8 lines read as 25 against a printed 2.00, the sum
        // is 200 and the gap is 198.00.
        if (Math.Abs(somme - totalImprime) < 0.01m)
            return null;
        return $"Total SHP imprimé {Montant(totalImprime)}, calculé {Montant(somme)} (écart {Montant(somme - totalImprime)}).";
    }

    private static string Montant(decimal d) => d.ToString("0.00", Fr);
    private static string Nombre(decimal d) => d.ToString("0.##", Fr);
}
