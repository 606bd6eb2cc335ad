namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Échéance suggérée d’une facture d’entrée fournisseur : la
/// <b>fin du mois de la facture</b> plus le délai de règlement du fournisseur.
/// </summary>
public static class EcheanceFournisseurCalculator
{
    /// <summary>
    /// Échéance suggérée à partir de la date de facture.
    /// Retourne <c>null</c> quand le délai de règlement est nul ou négatif :
    /// rien n’est alors suggéré, l’échéance reste libre.
    /// </summary>
    public static DateTime? Calculer(DateTime dateFacture, int delaiJours)
    {
        // A delay of zero or less means no suggestion is made.
        if (delaiJours <= 0)
        {
            return null;
        }

        // The time of day is dropped and the Kind is kept. For example, an invoice on the 10th of
        // a 30-day month with a 45-day delay gives the 30th plus 45 days, which lands in the
        // second month after.
        var fin = new DateTime(dateFacture.Year, dateFacture.Month,
            DateTime.DaysInMonth(dateFacture.Year, dateFacture.Month), 0, 0, 0, dateFacture.Kind);
        return fin.AddDays(delaiJours);
    }
}
