/*
 * Checks the bonus on a reception line and the cost that results from it, returning a French error
 * message or null. ErreurBonus checks the bonus alone against its type. ErreurLigne runs that
 * check only when the bonus applies, then rejects a negative unit net or line total, and returns
 * the first failure it finds.
 */
using DalvoNo.Core.UI.Grid;
using DalvoNo.Models;
using System.Windows;

namespace DalvoNo.Modules.Stock.LigneEntrees
{
    /// <summary>
    /// Contrôles du bonus appliqué à une ligne de réception et du prix de revient qui en découle.
    /// </summary>
    public static class BonusDomaine
    {
        public const decimal PlafondUgPourcent = 10m;

        /// <summary>Message d'ERREUR du bonus seul, ou null s'il est admissible.</summary>
        public static string? ErreurBonus(TypeBonus type, decimal valeur, decimal qte)
        {
            // A negative value is refused for every type, before the type-specific checks run.
            if (valeur < 0)
                return "La valeur du bonus ne peut pas être négative.";

            switch (type)
            {
                case TypeBonus.Ristourne:
                    // Ristourne is a fraction of the price: 0.05 is 5 %, and any value above 1
                    // (100 %) is refused.
                    if (valeur > 1m)
                        return "La ristourne est un TAUX en POUR CENT, pas un montant : 5 pour 5 %, 50 pour 50 %.\n"
                             + "Au-delà de 100 %, le prix de revient du lot deviendrait négatif.\n\n"
                             + $"Valeur saisie : {valeur * 100:0.####} %";
                    break;

                case TypeBonus.UG_Qte:
                    // With no quantity (qte of zero or less) the upper bound is not checked; with
                    // qte 12, a value of 13 is refused.
                    if (qte > 0 && valeur > qte)
                        return "L'UG en quantité se compte en BOÎTES GRATUITES parmi celles reçues :\n"
                             + "il ne peut pas y en avoir plus que la quantité du lot.\n\n"
                             + $"Valeur saisie : {valeur:0.##} pour {qte:0.##} boîte(s) reçue(s)";
                    break;

                case TypeBonus.UG_Pourcent:
                    // Values up to PlafondUgPourcent (10) pass; 10.5 is refused.
                    if (valeur > PlafondUgPourcent)
                        return "L'UG en pourcentage est un TAUX en POUR CENT : 10 pour « 10 % gratuit »,\n"
                             + "100 pour « 1 acheté + 1 offert ».\n\n"
                             + $"Valeur saisie : {valeur * 100:0.####} %, soit {valeur:0.##} boîte(s) offerte(s) par boîte payée";
                    break;
            }
            // Types not listed in the switch only go through the negativity check.
            return null;
        }

        /// <summary>Message du bonus OU d'un prix de revient négatif — null si la ligne tient.</summary>
        public static string? ErreurLigne(LigneEntreeSet? ligne, bool bonusApplicable)
        {
            // With no line there is nothing to report.
            if (ligne == null)
                return null;

            if (bonusApplicable)
            {
                var err = ErreurBonus(ligne.TypeBonus, ligne.ValeurBonus, ligne.Qte);
                if (err != null)
                    return err;
            }

            // Net is checked before TotalNet, so a line where both are negative reports the unit
            // cost.
            if (ligne.Net < 0)
                return $"Le prix de revient de cette ligne est négatif ({ligne.Net:N2}).\n\n"
                     + "Vérifiez le prix d'achat, la remise et le bonus.";

            if (ligne.TotalNet < 0)
                return $"Le net total de cette ligne est négatif ({ligne.TotalNet:N2}).\n\n"
                     + "Vérifiez le prix d'achat, la remise (de ligne ou globale) et le bonus.";

            return null;
        }
    }
}
