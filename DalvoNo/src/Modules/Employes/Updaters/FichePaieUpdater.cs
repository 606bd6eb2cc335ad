/*
 * Defines the payroll slip's computed amounts for the dependency-driven property updater.
 * Functions holds the formula for each derived field, and DependencyGraph lists which derived
 * fields to recompute when an input changes. Base pay and overtime feed the gross, and the gross
 * feeds social security and net.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Core.DependenciesUpdater;

namespace DalvoNo.Modules.Employes.Updaters
{
    public class FichePaieUpdater : PropertyUpdater<FichePaieSet>
    {
        public FichePaieUpdater()
        {
            // Worked example for HeuresSup: a base of 34666 gives 34666 / 173.33 = 200 per hour.
            // With 2 hours at 50 % and 1 hour at 75 %, the result is 200 × (3 + 1.75) = 950.00.
            Functions = new Dictionary<string, Func<FichePaieSet, decimal>>
            {
                ["HeuresSup"] = fichePaie => // Montant des heures supplémentaires (base 173,33 h/mois : +50 % puis +75 %)
                    Math.Round(fichePaie.SalaireDeBase / 173.33m * (1.5m * fichePaie.NbrHeuresSup50 + 1.75m * fichePaie.NbrHeuresSup75), 2),
                ["SalaireBrut"] = fichePaie => // Salaire brut = base + primes + HS − retenue absence, plancher à 0
                    Math.Max(0m, fichePaie.SalaireDeBase + fichePaie.PrimeRisque + fichePaie.PrimeCaisse + fichePaie.HeuresSup - fichePaie.RetenueAbsence),
                ["RetenueSS"] = fichePaie => // Retenue de sécurité sociale salariale : 9 % du brut
                    Math.Round(fichePaie.SalaireBrut * 9m / 100m, 2),
                ["SalaireNet"] = fichePaie =>
                    Math.Round(fichePaie.SalaireBrut - fichePaie.RetenueSS - fichePaie.Irg + fichePaie.PrimePanier + fichePaie.PrimeTransport - fichePaie.Avance, 2)
            };
        }

        /// <summary>
        /// SalaireDeBase feeds both HeuresSup and SalaireBrut, and HeuresSup also feeds
        /// SalaireBrut. SalaireBrut in turn feeds RetenueSS and SalaireNet.
        /// </summary>
        protected override Dictionary<string, List<string>> DependencyGraph => new()
        {
            ["SalaireDeBase"] = ["HeuresSup", "SalaireBrut"],
            ["NbrHeuresSup50"] = ["HeuresSup"],
            ["NbrHeuresSup75"] = ["HeuresSup"],
            ["HeuresSup"] = ["SalaireBrut"],
            ["PrimeRisque"] = ["SalaireBrut"],
            ["PrimeCaisse"] = ["SalaireBrut"],
            ["RetenueAbsence"] = ["SalaireBrut"],
            ["SalaireBrut"] = ["RetenueSS", "SalaireNet"],
            ["RetenueSS"] = ["SalaireNet"],
            ["Irg"] = ["SalaireNet"],
            ["PrimePanier"] = ["SalaireNet"],
            ["PrimeTransport"] = ["SalaireNet"],
            ["Avance"] = ["SalaireNet"]
        };
    }
}
