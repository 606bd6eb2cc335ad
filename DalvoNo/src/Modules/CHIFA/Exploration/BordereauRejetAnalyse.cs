using System;
using System.Collections.Generic;
using System.Linq;
using JournalModele = DalvoNo.Modules.CHIFA.Models.JournalPaiement;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    /// <summary>
    /// Résultat de l'analyse locale ↔ CNAS d'un bordereau : pour chaque facture du
    /// périmètre local, que porte le journal CHIFA (payé / rejeté partiellement /
    /// rejeté entièrement), comparé à ce que le pharmacien a facturé.
    /// </summary>
    public sealed class BordereauRejetAnalyse
    {
        /// <summary>
        /// False until Analyser receives a journal; also false for Erreur results, so Resume then
        /// shows Message or the "not yet analysed" text.
        /// </summary>
        public bool Verifie { get; private set; }
        public string? Message { get; private set; }

        /// <summary>
        /// Sorted by Analyser: total rejections, then partial, pending, paid, then by invoice
        /// number.
        /// </summary>
        public List<FactureRejetEntry> Factures { get; private set; } = new();

        public int NbFactures { get; private set; }
        public int NbPaye { get; private set; }
        public int NbRejetPartiel { get; private set; }
        public int NbRejetTotal { get; private set; }
        public int NbEnAttente { get; private set; }
        public decimal TotalFacture { get; private set; }
        public decimal TotalPaye { get; private set; }
        public decimal TotalRejete { get; private set; }

        /// <summary>Aucune facture du bordereau n'a encore été payée : le bordereau
        /// n'est pas réglé côté CNAS, les « rejets » affichés sont provisoires.</summary>
        private bool ToutEnAttente => Verifie && NbEnAttente == NbFactures && NbFactures > 0;

        /// <summary>
        /// A non-empty Message always wins, so an Erreur result never shows counts or totals.
        /// </summary>
        public string Resume => !string.IsNullOrEmpty(Message) ? Message : (
            Verifie
                ? (ToutEnAttente
                    ? $"{NbFactures} facture(s) — en attente de règlement CNAS (dû {TotalFacture:N2} DA). " +
                      "Le bordereau n'a pas encore été viré : aucun rejet n'est confirmé à ce stade."
                    : $"{NbFactures} facture(s) — {NbPaye} payée(s), {NbRejetPartiel} rejet(s) partiel(s), "
                      + $"{NbRejetTotal} rejet(s) total" + (NbEnAttente > 0 ? $", {NbEnAttente} en attente" : "")
                      + $" (rejeté : {TotalRejete:N2} DA sur {TotalFacture:N2} DA).")
                : $"{NbFactures} facture(s) — total dû {TotalFacture:N2} DA. " +
                  "Cliquez « Analyser les rejets (CNAS) » pour vérifier les paiements.");

        /// <summary>Analyse impossible : seul le message d'erreur est affiché.</summary>
        public static BordereauRejetAnalyse Erreur(string message) =>
            new BordereauRejetAnalyse { Verifie = false, Message = message };

        /// <summary>
        /// Analyse le périmètre local (factures du bordereau) contre le journal
        /// renvoyé par la CNAS : rapprochement par numéro de facture.
        /// </summary>
        public static BordereauRejetAnalyse? Analyser(
            IReadOnlyList<FactureReconEntry> facturesLocales, JournalModele? journal,
            bool bordereauRegle = false)
        {
            // Without a journal every invoice becomes NonVerifie and only the amount due is
            // computed.
            var avecJournal = journal != null;

            // Agrégation du journal CNAS par numéro de facture (parts Tiers / MAJ / FAE)
            var cnasParFact = avecJournal
                ? (journal!.DetailJournal ?? new List<Models.LigneJournalPaiement>())
                    .Where(l => !string.IsNullOrWhiteSpace(l.NumFact))
                    .GroupBy(l => l.NumFact!.Trim())
                    .ToDictionary(g => g.Key,
                        g => (Tiers: g.Sum(l => l.MontPs ?? 0m),
                              Maj: g.Sum(l => l.MontMaj ?? 0m),
                              // FAE : 5 DA par ligne du journal portant cette facture.
                              Fae: g.Count() * FaeParDossier))
                : null;

            // Bordereau considéré comme réglé si la base CHIFA indique un virement,
            // ou si le journal porte au moins un paiement.
            var bordereauRegle_ = avecJournal && (bordereauRegle ||
                (cnasParFact != null && cnasParFact.Values.Any(p => p.Tiers + p.Maj + p.Fae > 0)));

            // Duplicate invoice numbers in the local list each get their own entry but match the
            // same journal aggregate, so both can show as paid.
            var entrees = new List<FactureRejetEntry>();
            foreach (var f in facturesLocales ?? new List<FactureReconEntry>())
            {
                // Amount due = MontOff + MontMaj + MontMajFae, nulls counted as zero; e.g. 800 +
                // 150 + 5 = 955 DA.
                var du = (f.MontOff ?? 0m) + (f.MontMaj ?? 0m) + (f.MontMajFae ?? 0m);
                if (!avecJournal)
                {
                    entrees.Add(new FactureRejetEntry
                    {
                        NumFact = f.NumFact,
                        NumAssure = f.NumAssure,
                        BeneficiaireNom = f.BeneficiaireNom,
                        DateFact = f.DateFact,
                        MontantFacture = du,
                        Statut = RejetStatut.NonVerifie,
                        Medicaments = null
                    });
                    continue;
                }

                // Keys are trimmed on both sides; a null local number looks up "" and is never
                // found, because blank journal numbers were filtered out.
                var trouve = cnasParFact!.TryGetValue((f.NumFact ?? "").Trim(), out var cp);
                var paye = trouve ? cp.Tiers + cp.Maj + cp.Fae : 0m;

                RejetStatut statut;
                // A found invoice with zero or negative payment is treated like a missing one.
                if (!trouve || paye <= 0m)
                {
                    // Bordereau réglé : une facture sans paiement dans le journal est
                    // un rejet total ; sinon elle reste en attente.
                    statut = bordereauRegle_ ? RejetStatut.RejetTotal : RejetStatut.EnAttente;
                }
                else if (paye + Eps < du) statut = RejetStatut.RejetPartiel;
                else statut = RejetStatut.Paye;

                // Médicaments candidats au rejet : marqués uniquement sur rejet PARTIEL,
                // par correspondance montant.
                var meds = (statut == RejetStatut.Paye || statut == RejetStatut.EnAttente)
                    ? null : f.Medicaments;
                // The gap is always positive here because paye + Eps < du; e.g. du 955, paye 700
                // gives a gap of 255.
                if (statut == RejetStatut.RejetPartiel && meds != null)
                    MarquerMedRejetes(meds, du - paye);

                entrees.Add(new FactureRejetEntry
                {
                    NumFact = f.NumFact,
                    NumAssure = f.NumAssure,
                    BeneficiaireNom = f.BeneficiaireNom,
                    DateFact = f.DateFact,
                    MontantFacture = du,
                    MontantPaye = paye,
                    BaseTiersPaye = trouve ? cp.Tiers : 0m,
                    MontMajPaye = trouve ? cp.Maj : 0m,
                    FaePaye = trouve ? cp.Fae : 0m,
                    Statut = statut,
                    Medicaments = meds
                });
            }

            // Tri : rejets totaux d'abord, puis partiels, en attente, payés
            entrees = entrees
                .OrderBy(r => r.Statut == RejetStatut.RejetTotal ? 0
                            : r.Statut == RejetStatut.RejetPartiel ? 1
                            : r.Statut == RejetStatut.EnAttente ? 2
                            : r.Statut == RejetStatut.Paye ? 3 : 4)
                .ThenBy(r => r.NumFact)
                .ToList();

            // TotalRejete counts the full amount of total rejections plus only the gap (Ecart) of
            // partial ones; pending invoices add nothing.
            return new BordereauRejetAnalyse
            {
                Verifie = avecJournal,
                Factures = entrees,
                NbFactures = entrees.Count,
                NbPaye = entrees.Count(r => r.Statut == RejetStatut.Paye),
                NbRejetPartiel = entrees.Count(r => r.Statut == RejetStatut.RejetPartiel),
                NbRejetTotal = entrees.Count(r => r.Statut == RejetStatut.RejetTotal),
                NbEnAttente = entrees.Count(r => r.Statut == RejetStatut.EnAttente),
                TotalFacture = entrees.Sum(r => r.MontantFacture),
                TotalPaye = entrees.Sum(r => r.MontantPaye),
                TotalRejete = entrees.Where(r => r.Statut == RejetStatut.RejetTotal).Sum(r => r.MontantFacture)
                            + entrees.Where(r => r.Statut == RejetStatut.RejetPartiel).Sum(r => r.Ecart)
            };
        }

        /// <summary>
        /// Tolerance of one centime so rounding differences do not turn a paid invoice into a
        /// partial rejection.
        /// </summary>
        private const decimal Eps = 0.01m;

        /// <summary>
        /// FAE posé par la CNAS : 5 DA par unité comptée dans le journal de paiement.
        /// </summary>
        private const decimal FaeParDossier = 5.00m;

        /// <summary>Marque `RejetProbable` sur le(s) médicament(s) correspondant
        /// à l'écart de montant (un seul, ou une paire rejetée).</summary>
        private static void MarquerMedRejetes(List<MedRejetLine> meds, decimal ecart)
        {
            // Only the first match is marked: a single medicine within 0.5 DA of the gap wins over
            // any pair; more than two rejected items are never detected.
            if (ecart <= 0 || meds == null || meds.Count == 0) return;
            // 1) un médicament dont le montant = l'écart (rejet d'un seul article)
            var unique = meds.FirstOrDefault(m => Math.Abs(m.Mont - ecart) <= 0.5m);
            // With gap 255, a 254.80 DA medicine is marked alone even if a pair also sums to 255.
            if (unique != null) { unique.RejetProbable = true; return; }
            // 2) sinon, une paire dont la somme = l'écart (rejet de 2 articles)
            for (int i = 0; i < meds.Count; i++)
                for (int j = i + 1; j < meds.Count; j++)
                    if (Math.Abs(meds[i].Mont + meds[j].Mont - ecart) <= 0.5m)
                    { meds[i].RejetProbable = true; meds[j].RejetProbable = true; return; }
        }
    }
}
