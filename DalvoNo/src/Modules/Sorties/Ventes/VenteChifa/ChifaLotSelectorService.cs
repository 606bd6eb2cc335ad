using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>
    /// Sélectionne, pour chaque ligne d'une ordonnance, le meilleur lot disponible
    /// maximisant le bénéfice total :
    ///
    ///     Bénéfice_total = Σ marge_ligne + MontantFAE + MontantMajoration
    ///
    /// MontantMajoration = max(Type1, Type2, Type3), non cumulables entre eux.
    ///   Type 1 : substitution générique (montant fixe par boîte)
    ///   Type 2 : toutes les lignes remboursables à prix ≤ TarifRef → taux sur les bases de remboursement
    ///   Type 3 : produit local → taux sur les bases de remboursement
    /// </summary>
    public sealed class ChifaLotSelectorService
    {

        /// <summary>Taux de majoration Type 2 (prix ≤ TarifRef), issu de ChifaRates.</summary>
        private static decimal TauxType2 => ChifaRates.TauxMajInfTr;
        /// <summary>
        /// Taux de majoration des produits fabriqués localement (Type 3), issu de ChifaRates.
        /// </summary>
        private static decimal TauxLocal => ChifaRates.TauxMajLocal;
        
        /// <summary>
        /// Fixed fee added once per sale as soon as at least one line is reimbursable; it does not
        /// depend on the lots chosen.
        /// </summary>
        private static decimal MontantFAEFixe => ChifaRates.MontantFAEFixe;
        /// <summary>
        /// Type 1 amount per box, multiplied by the line quantity when a generic lot is served for
        /// a prescribed princeps.
        /// </summary>
        private static decimal MajSubParBoite => ChifaRates.MajSubParBoite;
        // Nombre maximal de lignes "pivot" pouvant basculer hors du lot
        // marge-optimal. 8 pivots → 2⁸ = 256 scénarios comparés au plus.
        private const int MaxPivots = 8;

        /// <summary>
        /// Prix CNAS appliqué à la ligne pour les calculs Chifa : <see cref="LigneEntreeSet.PrixVente"/>
        /// réel.
        /// </summary>
        internal static decimal PrixLigneCnas(LigneEntreeSet lot)
        {
            // Single point for the CNAS price of a lot; every TarifRef comparison and every
            // reimbursement base goes through it, so changing it moves all three surcharge types
            // together.
            return lot.PrixVente;
        }

        /// <summary>
        /// True only when a positive TarifRef exists and the price is at or below it; a missing or
        /// zero TarifRef never qualifies a lot for Type 2.
        /// </summary>
        internal static bool EstInfTR(LigneEntreeSet lot, decimal tarifRef)
        {
            // Both sides are rounded to 2 decimals so that, for example, 120.004 against 120.00
            // counts as equal and stays eligible.
            return tarifRef > 0 && Math.Round(PrixLigneCnas(lot), 2) <= Math.Round(tarifRef, 2);
        }

        /// <summary>
        /// Non-throwing entry point: returns null instead of throwing when nothing can be served,
        /// and silently drops lines with zero quantity or with no single lot holding the full
        /// quantity.
        /// </summary>
        public SelectionResult? EssayerChoisirMeilleursLots(
            IReadOnlyList<LigneOrdonnanceRequest> demandes,
            IReadOnlyDictionary<Guid, List<LigneEntreeSet>> stocksDisponibles,
            decimal TauxRemboursement)
        {
            if (demandes == null || demandes.Count == 0 || stocksDisponibles == null)
                return null;

            // The filter mirrors the throws in ChoisirMeilleursLots, so the remaining lines never
            // reach those exceptions.
            var demandesValides = demandes
                .Where(d => d.Qte > 0 
                    && stocksDisponibles.TryGetValue(d.ProduitId, out var lots) 
                    && lots != null 
                    && lots.Any(l => l.QteStock >= d.Qte))
                .ToList();

            if (demandesValides.Count == 0) return null;

            return ChoisirMeilleursLots(demandesValides, stocksDisponibles, TauxRemboursement);
        }

        /// <summary>
        /// Throws on an empty request list, on a product missing from the stock map, or when no
        /// single lot covers the quantity; lines are never split across lots.
        /// </summary>
        public SelectionResult ChoisirMeilleursLots(
            IReadOnlyList<LigneOrdonnanceRequest> demandes,
            IReadOnlyDictionary<Guid, List<LigneEntreeSet>> stocksDisponibles,
            decimal TauxRemboursement)
        {
            if (demandes == null || demandes.Count == 0)
                throw new ArgumentException("La liste de demandes ne peut pas être vide.", nameof(demandes));

            // ============================================================
            // PASSE 1 — Approche marginale : meilleur lot par ligne SANS
            // connaître FAE ni majoration. C'est le scénario de référence.
            // ============================================================
            var candidatsLibres     = new List<CandidatLot>(demandes.Count);
            // The six candidate lists are index-aligned with demandes; a null entry means no lot
            // meets that constraint for the line.
            var candidatsTR         = new List<CandidatLot?>(demandes.Count);
            var candidatsLocal      = new List<CandidatLot?>(demandes.Count);
            var candidatsSub        = new List<CandidatLot?>(demandes.Count);
            var candidatsDualTR     = new List<CandidatLot?>(demandes.Count);
            var candidatsDualAll    = new List<CandidatLot?>(demandes.Count);

            foreach (var demande in demandes)
            {
                if (!stocksDisponibles.TryGetValue(demande.ProduitId, out var lots) || lots.Count == 0)
                    throw new InvalidOperationException(
                        $"Aucun stock disponible pour le produit Id={demande.ProduitId}.");

                // The unconstrained pick exists whenever any lot has enough stock, because the
                // best score starts at decimal.MinValue.
                var libre = EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: false)
                    ?? throw new InvalidOperationException(
                        $"Aucun lot avec stock suffisant ({demande.Qte}) pour le produit Id={demande.ProduitId}.");

                candidatsLibres.Add(libre);
                candidatsTR.Add(EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: true));
                candidatsLocal.Add(EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: false, contraintLocal: true));
                candidatsSub.Add(EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: false, contraintLocal: false, contraintSub: true));
                // Combined candidates let a line pivotal for several types switch to one lot that
                // satisfies all of them at once.
                candidatsDualTR.Add(EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: true, contraintLocal: true));
                candidatsDualAll.Add(EvaluerMeilleurLot(demande, lots, TauxRemboursement, contraintTR: true, contraintLocal: true, contraintSub: true));
            }

            // ============================================================
            // PASSE 2 — Identifier les LIGNES PIVOTS : produits dont le lot
            // optimal-marge n'active pas un type de majoration mais qui
            // disposent d'un autre lot qui l'active. Changer le lot pivot
            // d'une seule ligne peut changer le type de majoration appliqué.
            // ============================================================

            // Type 2 : ligne non-éligible TR mais un lot éligible TR existe
            var lignesPivotsTR = Enumerable.Range(0, demandes.Count)
                .Where(i => candidatsLibres[i].IsRembourse
                         && !candidatsLibres[i].IsInfTR
                         && candidatsTR[i] != null)
                .ToList();

            // Type 3 : un autre lot local apporte une majoration locale supérieure
            var lignesPivotsLocal = Enumerable.Range(0, demandes.Count)
                .Where(i => candidatsLibres[i].IsRembourse
                         && candidatsLocal[i] != null
                         && candidatsLocal[i]!.MajLocal > candidatsLibres[i].MajLocal
                         && candidatsLocal[i]!.Lot.Id != candidatsLibres[i].Lot.Id)
                .ToList();

            // Substitution : princeps prescrit, lot libre sans majoration substitution,
            // mais un autre lot générique existe avec stock suffisant
            var lignesPivotsSub = Enumerable.Range(0, demandes.Count)
                .Where(i => demandes[i].ProduitPrescritGeneric == "P"
                         && candidatsLibres[i].MajSub == 0
                         && candidatsSub[i] != null
                         && candidatsSub[i]!.Lot.Id != candidatsLibres[i].Lot.Id)
                .ToList();

            // The Union calls already remove duplicates; sorting keeps bit positions stable and
            // ties each bit to one line index.
            var lignesPivots = lignesPivotsTR
                .Union(lignesPivotsLocal)
                .Union(lignesPivotsSub)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            // Limiter à MaxPivots lignes pour borner l'explosion combinatoire
            // (2^MaxPivots scénarios max). Heuristique : trier les pivots par
            // l'écart marginal le plus élevé (gain potentiel si on bascule).
            if (lignesPivots.Count > MaxPivots)
            {
                // Priority is the gain the line could bring if switched, e.g. Type 2 base 500 ×
                // rate + substitution 30 + local gain 12; only the top MaxPivots are enumerated,
                // so switches beyond them are never tried.
                lignesPivots = lignesPivots
                    .OrderByDescending(i =>
                    {
                        var tr  = candidatsTR[i]?.MontantPS * TauxType2 ?? 0M;
                        var sub = candidatsSub[i]?.MajSub ?? 0M;
                        var loc = Math.Max(0M, (candidatsLocal[i]?.MajLocal ?? 0M) - candidatsLibres[i].MajLocal);
                        return Math.Round(tr, 2) + sub + loc;
                    })
                    .Take(MaxPivots)
                    .OrderBy(x => x)
                    .ToList();
            }

            // ============================================================
            // PASSE 3 — Génération des scénarios et choix par bénéfice réel
            // ============================================================
            var scenarios = new List<SimulationResult>();

            // Scénario libre (toujours inclus, base de comparaison)
            var simLibre = ConstruireSimulation(candidatsLibres);
            // The free scenario is added first, so it survives deduplication whenever another mask
            // reproduces the same lots.
            scenarios.Add(simLibre);

            // With no pivot the free scenario is the only result, and it is also the
            // majoration-maximum scenario.
            if (lignesPivots.Count == 0)
            {
                return BuildSelectionResult(scenarios, demandes);
            }

            // Pour chaque sous-ensemble non vide des lignes pivots, on génère un scénario.
            // Avec P pivots → 2^P scénarios (P ≤ 8 → 256 max).
            var nbScenarios = 1 << lignesPivots.Count;
            // Mask 0 is skipped because it is the free scenario already added; mask 5 (binary 101)
            // switches pivots 0 and 2.
            for (var mask = 1; mask < nbScenarios; mask++)
            {
                // Copied per mask so that switches never leak from one scenario into the next.
                var candidatsMask = new List<CandidatLot>(candidatsLibres);
                for (var bit = 0; bit < lignesPivots.Count; bit++)
                {
                    if ((mask & (1 << bit)) == 0) continue;
                    var idx = lignesPivots[bit];
                    var contraintTR     = lignesPivotsTR.Contains(idx);
                    var contraintLocal  = lignesPivotsLocal.Contains(idx);
                    var contraintSub    = lignesPivotsSub.Contains(idx);

                    // Chaque ligne pivot bascule vers le candidat alternatif correspondant
                    // aux types pour lesquels elle est pivot.
                    CandidatLot? selected;
                    // Fallback order prefers a lot meeting every type the line is pivotal for,
                    // then gives up one constraint at a time.
                    if (contraintTR && contraintLocal && contraintSub)
                        selected = candidatsDualAll[idx] ?? candidatsDualTR[idx] ?? candidatsTR[idx] ?? candidatsLocal[idx] ?? candidatsSub[idx];
                    else if (contraintTR && contraintLocal)
                        selected = candidatsDualTR[idx] ?? candidatsTR[idx] ?? candidatsLocal[idx];
                    else if (contraintTR && contraintSub)
                        selected = candidatsDualAll[idx] ?? candidatsTR[idx] ?? candidatsSub[idx];
                    else if (contraintLocal && contraintSub)
                        selected = candidatsDualAll[idx] ?? candidatsLocal[idx] ?? candidatsSub[idx];
                    else if (contraintTR)
                        selected = candidatsTR[idx];
                    else if (contraintLocal)
                        selected = candidatsLocal[idx];
                    else
                        selected = candidatsSub[idx];

                    // When no fallback exists the line keeps its free lot, so this mask can
                    // duplicate another scenario; BuildSelectionResult removes the copies.
                    if (selected != null)
                        candidatsMask[idx] = selected;
                }

                var sim = ConstruireSimulation(candidatsMask);
                scenarios.Add(sim);
            }

            return BuildSelectionResult(scenarios, demandes);
        }

        // ---------------------------------------------------------------
        // Évaluation d'un lot candidat pour une ligne donnée
        // contraintTR    : ne considère que les lots à prix ≤ TarifRef (Type 2).
        // contraintLocal : ne considère que les lots locaux (Type 3).
        // contraintSub   : ne considère que les lots génériques substituant un princeps (Type 1).
        // Sans contrainte : critère marginal (utilisé en passe 1 pour le scénario de référence).
        // ---------------------------------------------------------------
        private static CandidatLot? EvaluerMeilleurLot(LigneOrdonnanceRequest demande, List<LigneEntreeSet> lots, decimal TauxRemboursement, bool contraintTR, bool contraintLocal = false, bool contraintSub = false)
        {
            // Picks the highest line-level score (margin, substitution, local surcharge). Type 2
            // is excluded here because it only exists across the whole prescription. Returns null
            // when no lot passes the stock and constraint filters.
            CandidatLot? meilleur = null;
            // Initialisé au minimum : une marge nulle ou négative doit pouvoir être
            // retenue si c'est le seul lot avec stock ≥ Qte.
            var meilleurBenefice = decimal.MinValue;

            foreach (var lot in lots)
            {
                if (lot.QteStock < demande.Qte) continue;

                // Lots whose product is not an SPMedicament get no TarifRef, are never local or
                // generic, and count as non-reimbursable.
                var tarifRef = (lot.Produit as SPMedicament)?.TarifRef ?? 0M;
                var isInfTR  = EstInfTR(lot, tarifRef);
                var isLocal  = (lot.Produit as SPMedicament)?.IsLocal ?? false;
                var isSub    = demande.ProduitPrescritGeneric == "P"
                               && (lot.Produit as SPMedicament)?.Generic == "G";

                if (contraintTR && !isInfTR) continue;
                if (contraintLocal && !isLocal) continue;
                if (contraintSub && !isSub) continue;

                var marge      = Math.Round(lot.MargeReelle * demande.Qte, 2);
                var majSub     = isSub ? Math.Round(MajSubParBoite * demande.Qte, 2) : 0M;
                // The reimbursement base is capped at TarifRef when the price is above it: price
                // 150, TarifRef 120, quantity 2, rate 0.8 gives 120×2×0.8 = 192.
                var prixRef    = !isInfTR && tarifRef > 0 ? tarifRef : PrixLigneCnas(lot);
                var baseRemb   = Math.Round(prixRef * demande.Qte * TauxRemboursement, 2);
                // The local surcharge also requires a reimbursable product; a local product that
                // is not reimbursable scores 0 here.
                var majLocal   = lot.Produit is SPMedicament { IsLocal: true, Remboursable: true }
                    ? Math.Round(baseRemb * TauxLocal, 2)
                    : 0M;

                var benefice = marge + majSub + majLocal;

                // Strict comparison: among equal scores the first lot in list order wins, so stock
                // ordering decides ties.
                if (benefice > meilleurBenefice)
                {
                    meilleurBenefice = benefice;
                    meilleur = new CandidatLot(
                        demande.ProduitId,
                        demande.Qte,
                        lot,
                        marge,
                        majSub,
                        majLocal,
                        isInfTR,
                        (lot.Produit as SPMedicament)?.Remboursable ?? false,
                        baseRemb);
                }
            }

            return meilleur;
        }

        /// <summary>
        /// Ranks distinct scenarios by total profit, keeps up to four, and separately reports the
        /// scenario with the highest surcharge, falling back to total profit when surcharges tie.
        /// </summary>
        private static SelectionResult BuildSelectionResult(
            List<SimulationResult> scenarios,
            IReadOnlyList<LigneOrdonnanceRequest> demandes)
        {
            // Déduplique les scénarios identiques (même lot choisi pour chaque ligne)
            var distincts = scenarios
                .GroupBy(s => string.Join(",", s.Lignes.Select(l => l.LotChoisi.Id)))
                .Select(g => g.First())
                .OrderByDescending(s => s.BeneficeTotal)
                .ToList();

            // Cannot trigger from ChoisirMeilleursLots, because the free scenario is always
            // present.
            if (distincts.Count == 0)
                throw new InvalidOperationException("Aucun scénario valide généré.");

            var beneficeOptimal = distincts[0].BeneficeTotal;

            // Construire les scénarios rankés (max 4)
            var scenariosRankes = distincts
                .Take(4)
                .Select((sim, idx) => new ScenarioRanke(
                    Rang: idx + 1,
                    Simulation: sim,
                    Justifications: BuildJustifications(sim, demandes),
                    RaisonGlobale: BuildRaisonGlobale(sim, distincts[0], idx),
                    EcartAvecOptimal: sim.BeneficeTotal - beneficeOptimal))
                .ToList();

            // Le meilleur scénario pour la majoration maximale (peut différer de l'optimal
            // si on sacrifie un peu de marge pour maximiser la majoration)
            var pourMajoration = distincts
                .OrderByDescending(s => s.MontantMajoration)
                .ThenByDescending(s => s.BeneficeTotal)
                .First();

            // Si le scénario majoration maximale n'est pas dans le top 4 → l'ajouter
            var majorationRanke = scenariosRankes
                .FirstOrDefault(r => r.Simulation == pourMajoration);

            // The record keeps its global rank among the distinct scenarios, so it can be 5 or
            // more even though it is not in Alternatives.
            if (majorationRanke == null)
            {
                majorationRanke = new ScenarioRanke(
                    Rang: distincts.IndexOf(pourMajoration) + 1,
                    Simulation: pourMajoration,
                    Justifications: BuildJustifications(pourMajoration, demandes),
                    RaisonGlobale: $"Majoration maximale : {pourMajoration.MontantMajoration:F2} DA " +
                                   $"(Type {pourMajoration.TypeMajoration}), bénéfice total {pourMajoration.BeneficeTotal:F2} DA",
                    EcartAvecOptimal: pourMajoration.BeneficeTotal - beneficeOptimal);
            }

            // OptimalSimulation = distincts[0] = scénario avec le bénéfice total maximal
            var optimalRanke = scenariosRankes[0];

            return new SelectionResult(
                Optimal: optimalRanke,
                Alternatives: scenariosRankes.Skip(1).ToList(),
                MajorationMax: majorationRanke);
        }

        /// <summary>
        /// When the same ProduitId appears on several lines, the first request for that product is
        /// used for every one of them.
        /// </summary>
        private static List<JustificationLigne> BuildJustifications(
            SimulationResult sim,
            IReadOnlyList<LigneOrdonnanceRequest> demandes)
        {
            var demandesParProduit = demandes
                .GroupBy(d => d.ProduitId)
                .ToDictionary(g => g.Key, g => g.First());
            return sim.Lignes.Select(ligne =>
            {
                var lot     = ligne.LotChoisi;
                var isSub   = ligne.MajSubLigne > 0;
                var isLocal = ligne.MajLocalLigne > 0;
                var raisons = new List<string>();

                // A missing request leaves demande null, and the "princeps served" reason is then
                // skipped.
                demandesParProduit.TryGetValue(ligne.ProduitId, out var demande);

                raisons.Add($"Marge = {ligne.MargeLigne:F2} DA");
                if (isSub)
                    raisons.Add($"Substitution générique : +{ligne.MajSubLigne:F2} DA (Type 1)");
                else if (demande?.ProduitPrescritGeneric == "P")
                    raisons.Add("Princeps servi : aucune majoration substitution");
                if (isLocal)
                    raisons.Add($"Produit local : +{ligne.MajLocalLigne:F2} DA (base MontantPS={ligne.MontantPS:F2})");
                if (ligne.IsInfTR)
                    raisons.Add("Prix ≤ TarifRef : éligible Type 2 (contribue à l'enveloppe TR)");
                else if (lot.Produit is SPMedicament med2 && med2.TarifRef > 0)
                    raisons.Add($"Prix > TarifRef ({PrixLigneCnas(lot):F2} > {med2.TarifRef:F2}) : casse l'éligibilité Type 2");

                return new JustificationLigne(
                    ProduitId:      ligne.ProduitId,
                    LotChoisiId: lot.Id,
                    Raison:         string.Join(" | ", raisons),
                    MargeLigne:     ligne.MargeLigne,
                    MajSubLigne:    ligne.MajSubLigne,
                    MajLocalLigne:   ligne.MajLocalLigne,
                    MontantPS:      ligne.MontantPS,
                    IsInfTR:        ligne.IsInfTR,
                    IsSubstitution:     isSub,
                    IsLocal:        isLocal);
            }).ToList();
        }

        private static string BuildRaisonGlobale(
            SimulationResult sim,
            SimulationResult optimal,
            int rang)
        {
            // Rank 0 is the optimum itself and is described in absolute terms; other ranks are
            // described as a difference from it.
            if (rang == 0)
            {
                var majLabel = sim.TypeMajoration switch
                {
                    1 => $"substitution générique (+{sim.MontantMajoration:F2} DA Type 1)",
                    2 => $"tarif de référence (+{sim.MontantMajoration:F2} DA Type 2, toutes lignes ≤ TR)",
                    3 => $"produit(s) local/aux (+{sim.MontantMajoration:F2} DA Type 3)",
                    _ => "FAE uniquement (aucune majoration qualifiante)"
                };
                return $"Scénario optimal : bénéfice total {sim.BeneficeTotal:F2} DA " +
                       $"(marge {sim.TotalMarge:F2} + FAE {sim.MontantFAE:F2} + {majLabel}).";
            }

            var ecart = sim.BeneficeTotal - optimal.BeneficeTotal;
            var differences = new List<string>();

            if (sim.TypeMajoration != optimal.TypeMajoration)
                differences.Add($"type majoration {sim.TypeMajoration} au lieu de {optimal.TypeMajoration}");
            // Differences of 0.01 DA or less are treated as rounding noise and not reported.
            if (Math.Abs(sim.TotalMarge - optimal.TotalMarge) > 0.01M)
                differences.Add(sim.TotalMarge > optimal.TotalMarge
                    ? $"marge brute supérieure (+{sim.TotalMarge - optimal.TotalMarge:F2} DA)"
                    : $"marge brute inférieure (-{Math.Abs(sim.TotalMarge - optimal.TotalMarge):F2} DA)");
            if (Math.Abs(sim.MontantMajoration - optimal.MontantMajoration) > 0.01M)
                differences.Add(sim.MontantMajoration > optimal.MontantMajoration
                    ? $"majoration supérieure (+{sim.MontantMajoration - optimal.MontantMajoration:F2} DA)"
                    : $"majoration inférieure (-{Math.Abs(sim.MontantMajoration - optimal.MontantMajoration):F2} DA)");

            var diffStr = differences.Count > 0 ? string.Join(", ", differences) : "combinaison de lots différente";
            return $"Alternative rang {rang + 1} : bénéfice {sim.BeneficeTotal:F2} DA " +
                   $"(écart : {ecart:F2} DA par rapport à l'optimal). Différence : {diffStr}.";
        }

        /// <summary>
        /// Construit une SimulationResult à partir d'une liste de candidats,
        /// en appliquant la règle de majoration unique (max Type1/2/3).
        /// </summary>
        private static SimulationResult ConstruireSimulation(List<CandidatLot> candidats)
        {
            // Builds one scenario total. Only one of Type 1, 2 and 3 is paid; the others are
            // computed for display only.
            var totalMarge = candidats.Sum(c => c.Marge);

            // Cas FAE non déclenché : aucune ligne remboursable.
            if (!candidats.Any(c => c.IsRembourse))
            {
                return new SimulationResult(
                    Lignes: ToLignes(candidats),
                    TotalMarge: totalMarge,
                    MontantFAE: 0,
                    MontantMajoration: 0,
                    TypeMajoration: 0,
                    EnveloppeSub: 0,
                    EnveloppeType2: 0,
                    EnveloppeLocal: 0,
                    BeneficeTotal: totalMarge);
            }

            // The fee is the same for every scenario with at least one reimbursable line, so it
            // never changes the ranking between such scenarios.
            var montantFAE = MontantFAEFixe;

            // ---- Type 2 = TauxType2 × MontantPS appliqué UNE fois sur l'ordonnance ----
            // Prérequis : toutes les lignes remboursables ont pris un lot
            // dont le prix CNAS ≤ TarifRef.
            var isType2 = candidats.Where(c => c.IsRembourse).All(c => c.IsInfTR);
            // Type 1 and Type 3 sum per line, whereas Type 2 is a single rate applied to the
            // combined base of every reimbursable medicament.
            var majSubTotal = candidats.Sum(c => c.MajSub);
            var majType2Total = isType2
                ? Math.Round(
                    candidats
                        .Where(c => c.IsRembourse &&
                                    (c.Lot.Produit as SPMedicament)?.IsMedicament == true)
                        .Sum(c => c.MontantPS) * TauxType2, 2)
                : 0M;
            // Type 2 needs every reimbursable line to be at or below TarifRef; one line above it
            // drops Type 2 to 0 for the whole prescription.
            var majType3Total = candidats.Sum(c => c.MajLocal);

            // Les types de majoration ne se cumulent pas → max
            decimal montantMajoration;
            int typeMajoration;
            // On equal amounts the priority is Type 2, then Type 3, then Type 1; the "> 0" checks
            // stop a type from being chosen when its amount is 0.
            if (majType2Total >= majType3Total && majType2Total >= majSubTotal && majType2Total > 0)
            {
                montantMajoration = majType2Total;
                typeMajoration = 2;
            }
            else if (majType3Total >= majSubTotal && majType3Total > 0)
            {
                montantMajoration = majType3Total;
                typeMajoration = 3;
            }
            else if (majSubTotal > 0)
            {
                montantMajoration = majSubTotal;
                typeMajoration = 1;
            }
            else
            {
                montantMajoration = 0;
                typeMajoration = 0;
            }

            // Example: margin 300 + fee 50 + max(Type2 40, Type3 25, Type1 30) = 390.
            var bilan = totalMarge + montantFAE + montantMajoration;

            return new SimulationResult(
                Lignes: ToLignes(candidats),
                TotalMarge: totalMarge,
                MontantFAE: montantFAE,
                MontantMajoration: montantMajoration,
                TypeMajoration: typeMajoration,
                EnveloppeSub: majSubTotal,
                EnveloppeType2: majType2Total,
                EnveloppeLocal: majType3Total,
                BeneficeTotal: bilan);
        }

        private static List<LigneOptimaleResult> ToLignes(List<CandidatLot> candidats)
        {
            return candidats.Select(c => new LigneOptimaleResult(
                c.ProduitId,
                c.Qte,
                c.Lot,
                c.Marge,
                c.MajSub,
                c.MajLocal,
                c.IsInfTR,
                c.IsRembourse,
                c.MontantPS)).ToList();
        }
    }
}
