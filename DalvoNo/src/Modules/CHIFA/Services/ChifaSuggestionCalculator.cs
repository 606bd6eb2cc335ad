/*
 * Computes a reimbursement-sale suggestion by comparing the profit the selector reaches with only
 * the lots already in the basket against the profit it reaches with every lot on offer. Both
 * public entry points filter the basket the same way (except for the CNAS code check), add back
 * stock already consumed by saved lines, group demand by product and call the shared
 * ChifaLotSelectorService. Calculer turns the difference into per-line lot changes, plus an
 * optional maximum-surcharge alternative. EvaluerLotsCandidats scores each candidate lot of one
 * product against the best candidate. Both methods change QteStock on the lot objects held by the
 * LotsPourSuggestionChifa they receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Ventes.VenteChifa;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.CHIFA.Services
{
    public static class ChifaSuggestionCalculator
    {
        /// <summary>
        /// Minimum gain, in dinars, before a suggestion or a maximum-surcharge option is shown; for
        /// example, a gain of 0.6 yields no changes, while a gain of 1.0 does.
        /// </summary>
        public const decimal SeuilAffichageDa = 1m;

        /// <summary>
        /// One selector instance is shared by every call, including the repeated trial selections
        /// in ConstruireChangements and EvaluerLotsCandidats.
        /// </summary>
        private static readonly ChifaLotSelectorService Selector = new();

        /// <summary>
        /// Returns null when the input is empty or invalid, when nothing can be selected, or when
        /// there is neither a change nor a surcharge option to show.
        /// </summary>
        public static SuggestionChifa? Calculer(
            IReadOnlyList<LigneSortieChifaSet> lignesPanier,
            LotsPourSuggestionChifa lots,
            decimal tauxBenef,
            bool hydratationIncomplete = false,
            bool proposerMajorationMaximale = true)
        {
            if (lignesPanier is null || lignesPanier.Count == 0 || lots is null || tauxBenef <= 0m)
                return null;

            // Only lines that are reimbursed, not bulk, have a positive quantity and a CNAS code,
            // and point to a lot whose product is known can take part; the dictionary lookup
            // further down relies on that last condition.
            var lignesRemboursees = lignesPanier
                .Where(l => l.IsRembourse && !l.IsVrac && l.Qte > 0m
                    && !string.IsNullOrEmpty(l.CodeCNAS)
                    && lots.ProduitParLigneEntree.ContainsKey(l.LigneEntreesId))
                .ToList();

            if (lignesRemboursees.Count == 0)
                return null;

            // Lines with a positive Id are treated as already saved, so their quantities are
            // summed per lot and added back to that lot's stock below; the selector then sees the
            // stock as it was before this sale.
            var consommationParLigne = lignesRemboursees
                .Where(l => l.Id > 0)
                .GroupBy(l => l.LigneEntreesId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Qte));

            // DistinctBy ensures that a lot object listed under several products is credited only
            // once.
            foreach (var lot in lots.LotsParProduit.Values.SelectMany(v => v).DistinctBy(l => l.Id))
            {
                if (consommationParLigne.TryGetValue(lot.Id, out var retour))
                    lot.QteStock += retour;
            }

            var lignesDemande = new List<LigneOrdonnanceRequest>();
            var lotsParProduit = new Dictionary<Guid, List<LigneEntreeSet>>();

            // Each product's demand is the total quantity across its basket lines, and only the
            // lots the basket already uses are allowed; this restricted set describes the current
            // situation.
            foreach (var groupe in lignesRemboursees.GroupBy(l => lots.ProduitParLigneEntree[l.LigneEntreesId]))
            {
                if (!lots.LotsParProduit.TryGetValue(groupe.Key, out var lotsProduit) || lotsProduit.Count == 0)
                    continue;

                var lotsAutorises = lotsProduit
                    .Where(lot => groupe.Any(l => l.LigneEntreesId == lot.Id))
                    .ToList();

                if (lotsAutorises.Count == 0)
                    continue;

                lignesDemande.Add(new LigneOrdonnanceRequest(groupe.Key, groupe.Sum(l => l.Qte), null));
                lotsParProduit[groupe.Key] = lotsAutorises;
            }

            if (lignesDemande.Count == 0)
                return null;

            // The first run covers the current lots only, and the second covers every lot of the
            // same products; the gap between the two profits is the possible gain. For example, a
            // current profit of 120 and a target profit of 125.5 give a gain of 5.5.
            var optimal = Selector.EssayerChoisirMeilleursLots(lignesDemande, lotsParProduit, tauxBenef);
            if (optimal is null)
                return null;

            var maxMajoration = Selector.EssayerChoisirMeilleursLots(lignesDemande, lots.LotsParProduit, tauxBenef);
            if (maxMajoration is null)
                return null;

            var beneficeActuel = optimal.Optimal.Simulation.BeneficeTotal;
            var beneficeCible = maxMajoration.Optimal.Simulation.BeneficeTotal;
            var majorationActuelle = optimal.Optimal.Simulation.MontantMajoration;
            var gain = beneficeCible - beneficeActuel;

            var changements = gain >= SeuilAffichageDa
                ? ConstruireChangements(
                    cible: maxMajoration.Optimal.Simulation,
                    lotsActuelsParProduit: lotsParProduit,
                    demandes: lignesDemande,
                    beneficeActuel: beneficeActuel,
                    majorationActuelle: majorationActuelle,
                    tauxBenef: tauxBenef)
                : new List<ChangementLigne>();

            var optionMajorationMax = proposerMajorationMaximale
                ? ConstruireOptionMajorationMax(
                    maxMajoration,
                    lotsParProduit,
                    lignesDemande,
                    beneficeActuel,
                    majorationActuelle,
                    tauxBenef)
                : null;

            if (changements.Count == 0 && optionMajorationMax is null)
                return null;

            // This flag is set when the target uses the MontanteTotal surcharge type while the
            // current selection still contains a reimbursed line that is not below the reference
            // rate.
            var interdictionInfTr = maxMajoration.Optimal.Simulation.TypeMajoration == (int)TypeMajorationChifa.MontanteTotal
                && optimal.Optimal.Simulation.Lignes.Any(l => l.IsRembourse && !l.IsInfTR);

            return new SuggestionChifa(
                maxMajoration,
                beneficeActuel,
                beneficeCible,
                Math.Round(gain, 2),
                changements.Any(c => c.EstSubstitution),
                interdictionInfTr,
                hydratationIncomplete,
                changements,
                majorationActuelle,
                maxMajoration.Optimal.Simulation.MontantMajoration,
                optionMajorationMax);
        }

        /// <summary>
        /// Lists every line of the target simulation whose chosen lot is not among the current lots
        /// of its product, and measures that swap by itself against the current profit and
        /// surcharge.
        /// </summary>
        private static List<ChangementLigne> ConstruireChangements(
            SimulationResult cible,
            Dictionary<Guid, List<LigneEntreeSet>> lotsActuelsParProduit,
            List<LigneOrdonnanceRequest> demandes,
            decimal beneficeActuel,
            decimal majorationActuelle,
            decimal tauxBenef)
        {
            var changements = new List<ChangementLigne>();

            foreach (var ligneCible in cible.Lignes)
            {
                if (!lotsActuelsParProduit.TryGetValue(ligneCible.ProduitId, out var lotsProduit))
                    continue;
                // When the target lot is already one of the allowed lots, the line needs no
                // change.
                if (lotsProduit.Any(l => l.Id == ligneCible.LotChoisi.Id))
                    continue;

                // The first allowed lot is reported as the line being replaced.
                var ligneActuelle = lotsProduit[0];

                // The trial copy forces the product to use only the target lot and leaves every
                // other product on its current lots, so the deltas isolate this single swap.
                var lotsEssai = lotsActuelsParProduit.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Key == ligneCible.ProduitId
                        ? new List<LigneEntreeSet> { ligneCible.LotChoisi }
                        : kv.Value);

                var essai = Selector.EssayerChoisirMeilleursLots(demandes, lotsEssai, tauxBenef);

                // If the trial selection fails, both deltas are reported as zero instead of the
                // line being dropped.
                var deltaBenefice = essai is null ? 0m : essai.Optimal.Simulation.BeneficeTotal - beneficeActuel;
                var deltaMajoration = essai is null ? 0m : essai.Optimal.Simulation.MontantMajoration - majorationActuelle;

                changements.Add(new ChangementLigne(
                    ligneActuelle.Id,
                    ligneCible.LotChoisi.Id,
                    ligneActuelle.ProduitId,
                    ligneCible.LotChoisi.ProduitId,
                    ligneActuelle.Produit?.NomCommercial ?? string.Empty,
                    ligneCible.LotChoisi.Produit?.NomCommercial ?? string.Empty,
                    ligneCible.LotChoisi.Lot,
                    ligneCible.LotChoisi.CodeBarre,
                    ligneCible.LotChoisi.PrixVente,
                    ligneCible.Qte,
                    Math.Round(deltaBenefice, 2),
                    ligneCible.LotChoisi.ProduitId != ligneActuelle.ProduitId,
                    Math.Round(deltaMajoration, 2)));
            }

            return changements;
        }

        /// <summary>
        /// The parameter receives the full-range selection, whose MajorationMax simulation is
        /// offered as an alternative that favours surcharge over profit.
        /// </summary>
        private static OptionMajorationMax? ConstruireOptionMajorationMax(
            SelectionResult optimal,
            Dictionary<Guid, List<LigneEntreeSet>> lotsActuelsParProduit,
            List<LigneOrdonnanceRequest> demandes,
            decimal beneficeActuel,
            decimal majorationActuelle,
            decimal tauxBenef)
        {
            var sim = optimal.MajorationMax?.Simulation;
            if (sim is null)
                return null;

            // When the maximum-surcharge simulation is the same object as the profit-optimal one,
            // there is no separate option to show.
            if (ReferenceEquals(sim, optimal.Optimal.Simulation))
                return null;

            // The face gain is measured against the current surcharge and must reach the display
            // threshold. The option must also raise the surcharge above that of the profit-optimal
            // target.
            var gFacial = sim.MontantMajoration - majorationActuelle;
            if (gFacial < SeuilAffichageDa)
                return null;

            if (sim.MontantMajoration <= optimal.Optimal.Simulation.MontantMajoration)
                return null;

            var changements = ConstruireChangements(sim, lotsActuelsParProduit, demandes,
                beneficeActuel, majorationActuelle, tauxBenef);

            if (changements.Count == 0)
                return null;

            return new OptionMajorationMax(
                sim.MontantMajoration,
                sim.BeneficeTotal,
                Math.Round(gFacial, 2),
                Math.Round(sim.BeneficeTotal - optimal.Optimal.Simulation.BeneficeTotal, 2),
                changements.Any(c => c.EstSubstitution),
                changements);
        }

        /// <summary>
        /// Scores each candidate lot of one product with the rest of the basket fixed. The best lot
        /// gets 0 and every other lot gets its profit shortfall. Lots for which the selector finds
        /// no result are left out. Invalid input returns an empty dictionary.
        /// </summary>
        public static Dictionary<int, decimal> EvaluerLotsCandidats(
            IReadOnlyList<LigneSortieChifaSet> lignesPanier,
            LotsPourSuggestionChifa lots,
            decimal tauxBenef,
            Guid produitCandidat,
            IReadOnlyList<LigneEntreeSet> lotsCandidats,
            decimal qteCandidat)
        {
            var evaluation = new Dictionary<int, decimal>();
            if (lots is null || tauxBenef <= 0m || lotsCandidats is null || lotsCandidats.Count == 0 || qteCandidat <= 0m)
                return evaluation;

            var lignesDemande = new List<LigneOrdonnanceRequest>();
            var lotsParProduit = new Dictionary<Guid, List<LigneEntreeSet>>();

            // Unlike Calculer, a null basket is treated as empty and lines without a CNAS code are
            // kept.
            var panier = (lignesPanier ?? Array.Empty<LigneSortieChifaSet>())
                .Where(l => l.IsRembourse && !l.IsVrac && l.Qte > 0m
                    && lots.ProduitParLigneEntree.ContainsKey(l.LigneEntreesId))
                .ToList();

            var consommationParLigne = panier
                .Where(l => l.Id > 0)
                .GroupBy(l => l.LigneEntreesId)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.Qte));

            foreach (var lot in lots.LotsParProduit.Values.SelectMany(v => v).DistinctBy(l => l.Id))
            {
                if (consommationParLigne.TryGetValue(lot.Id, out var retour))
                    lot.QteStock += retour;
            }

            foreach (var groupe in panier.GroupBy(l => lots.ProduitParLigneEntree[l.LigneEntreesId]))
            {
                // Basket lines of the candidate product are skipped, because its demand is
                // replaced below by qteCandidat and one candidate lot at a time.
                if (groupe.Key == produitCandidat)
                    continue;
                if (!lots.LotsParProduit.TryGetValue(groupe.Key, out var lotsProduit))
                    continue;
                var lotsAutorises = lotsProduit.Where(lot => groupe.Any(l => l.LigneEntreesId == lot.Id)).ToList();
                if (lotsAutorises.Count == 0)
                    continue;

                // The generic of the first allowed lot's product is passed along when that product
                // is an SPMedicament; otherwise null is passed.
                lignesDemande.Add(new LigneOrdonnanceRequest(groupe.Key, groupe.Sum(l => l.Qte), (lotsAutorises[0].Produit as SPMedicament)?.Generic));
                lotsParProduit[groupe.Key] = lotsAutorises;
            }

            lignesDemande.Add(new LigneOrdonnanceRequest(produitCandidat, qteCandidat, (lotsCandidats[0].Produit as SPMedicament)?.Generic));
            var benefParLot = new Dictionary<int, decimal>();
            foreach (var lot in lotsCandidats)
            {
                // Each pass overwrites the candidate product's entry, so the selector sees exactly
                // one candidate lot against the same demand list.
                lotsParProduit[produitCandidat] = new List<LigneEntreeSet> { lot };
                var selection = Selector.EssayerChoisirMeilleursLots(lignesDemande, lotsParProduit, tauxBenef);
                if (selection is not null)
                    benefParLot[lot.Id] = selection.Optimal.Simulation.BeneficeTotal;
            }

            // Removing the candidate entry leaves the local dictionary holding only the fixed
            // basket products.
            lotsParProduit.Remove(produitCandidat);
            if (benefParLot.Count == 0)
                return evaluation;

            // Scores are relative to the best profit: profits of 100 for lot 7 and 96.5 for lot 9
            // give {7: 0, 9: -3.5}.
            var meilleur = benefParLot.Values.Max();
            foreach (var (ligneId, benefice) in benefParLot)
                evaluation[ligneId] = Math.Round(benefice - meilleur, 2);
            return evaluation;
        }
    }
}
