using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>
    /// Updater des propriétés calculées du MasterDetail VenteChifa.
    /// </summary>
    public class SortieVenteChifaSetUpdater : Modules.Core.DependenciesUpdater.PropertyUpdater<SortieVenteChifaSet>
    {
        public SortieVenteChifaSetUpdater()
        {
            // Each function recomputes one derived property from the named inputs listed in
            // DependencyGraph.
            Functions = new Dictionary<string, Func<SortieVenteChifaSet, decimal>>
            {
                ["MontantPotentielType2"] = s => s.EstEligibleType2
                    ? Math.Round(s.SommePartCaisseMedicaments * 0.10m, 2)
                    : 0,

                ["MontantMajorationFacture"] = s =>
                {
                    // The three candidates are rounded to 2 places before comparing. The invoice
                    // majoration is the largest of them, never their sum. Type 2 is 10% of the
                    // medication insurer share, so 123.45 gives 12.345, which Math.Round turns
                    // into 12.34 under its default round-half-to-even.
                    var sub = Math.Round(s.SommeMajSubLignes, 2);
                    var type2 = Math.Round(s.MontantPotentielType2, 2);
                    var local = Math.Round(s.SommeMajLocalLignes, 2);
                    return Math.Max(sub, Math.Max(type2, local));
                },

                ["TotalGlobalPharmacien"] = s => s.SommePartCaisseLignes + s.MontantFAE + s.MontantMajorationFacture,

                ["TotalNet"] = s => s.TotalTrAssure - s.TotalRemise
            };
        }

        /// <summary>
        /// Maps each source property to the derived values it refreshes, and chains through them:
        /// MontantPotentielType2 feeds MontantMajorationFacture, which feeds TotalGlobalPharmacien.
        /// A derived value whose input is not a key here is not recomputed when that input changes
        /// alone.
        /// </summary>
        protected override Dictionary<string, List<string>> DependencyGraph => new()
        {
            ["SommePartCaisseMedicaments"] = ["MontantPotentielType2"],
            ["EstEligibleType2"] = ["MontantPotentielType2"],
            ["MontantPotentielType2"] = ["MontantMajorationFacture"],
            ["SommeMajSubLignes"] = ["MontantMajorationFacture"],
            ["SommeMajLocalLignes"] = ["MontantMajorationFacture"],
            ["SommePartCaisseLignes"] = ["TotalGlobalPharmacien"],
            ["MontantMajorationFacture"] = ["TotalGlobalPharmacien"],
            ["MontantFAE"] = ["TotalGlobalPharmacien"],
            ["TotalTrAssure"] = ["TotalNet"],
        };
    }
}
