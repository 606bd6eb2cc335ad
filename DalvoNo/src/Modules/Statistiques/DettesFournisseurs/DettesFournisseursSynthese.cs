using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.DettesFournisseurs
{
    /// <summary>
    /// Analyse en langage clair de l'onglet "Argent dû aux fournisseurs" : repère
    /// le fournisseur à qui l'officine doit le plus, la concentration des dettes
    /// et les comptes peu réglés.
    /// </summary>
    public static class DettesFournisseursSynthese
    {
        /// <summary>Part (%) de la dette due à un seul fournisseur au-delà de laquelle
        /// il convient de formaliser l'échéancier de paiement.</summary>
        public const double PartDetteDominante = 50;
        /// <summary>Part (%) maximale pour que la dette soit jugée répartie.</summary>
        public const double PartRepartitionSaine = 30;
        /// <summary>Taux de règlement (%) en deçà duquel un gros créancier est signalé.</summary>
        public const double TauxReglementFaible = 50;
        /// <summary>Part (%) à partir de laquelle un créancier est reporté nommément.</summary>
        public const double PartDetteSignificative = 5;
        /// <summary>Part (%) de la dette portée au total par les créanciers peu payés
        /// à partir de laquelle le signal passe en alerte.</summary>
        public const double PartPeuPayesPrioritaire = 30;
        /// <summary>Concentration des 5 premiers créanciers au-delà de laquelle elle est signalée.</summary>
        public const double ConcentrationTop5Forte = 80;

        public static SyntheseResultat Construire(IReadOnlyList<DetteFournisseurRow> rows)
        {
            var b = new SyntheseBuilder();
            // The rows are filtered and re-sorted here as well, so the summary does not depend on
            // the caller's order or on the row ranks. Null rows are dropped.
            var lignes = (rows ?? new List<DetteFournisseurRow>())
                .Where(r => r != null && r.Dette > 0)
                .OrderByDescending(r => r.Dette)
                .ToList();
            decimal total = lignes.Sum(r => r.Dette);

            // The total check also covers the case where positive debts could sum to zero; without
            // it the shares below would divide by zero.
            if (lignes.Count == 0 || total <= 0)
            {
                b.Info("Aucune dette fournisseur : tous les comptes fournisseurs sont soldés.");
                return b.Construire();
            }

            var premier = lignes[0];
            double partPremier = Synthese.Fmt.Part(premier.Dette, total);
            // With fewer than five creditors the top-5 share is the whole debt, 100 %, which is
            // why the concentration branch requires more than five rows.
            double partTop5 = Synthese.Fmt.Part(lignes.Take(5).Sum(r => r.Dette), total);

            b.Donnee("Total des dettes fournisseurs", Synthese.Fmt.Da(total))
             .Donnee("Fournisseurs à qui l'officine doit de l'argent", Synthese.Fmt.N(lignes.Count))
             .Donnee("Dette moyenne", Synthese.Fmt.Da(total / lignes.Count))
             .Donnee("Concentration des 5 premiers", Synthese.Fmt.Pct(partTop5));

            foreach (var r in lignes.Take(10))
                b.Donnee($"Fournisseur {r.Fournisseur}",
                    $"dette {Synthese.Fmt.Da(r.Dette)} ({Synthese.Fmt.Pct(Synthese.Fmt.Part(r.Dette, total))}), " +
                    $"achats {Synthese.Fmt.Da(r.TotalAchats)}, payé {Synthese.Fmt.Da(r.TotalPaye)} ({Synthese.Fmt.Pct(r.PctPaye)} réglé)");

            b.Info($"L'officine doit {Synthese.Fmt.Da(total)} à {Synthese.Fmt.Pluriel(lignes.Count, "fournisseur", null)}.");

            // Only the first matching verdict is emitted. A single creditor is handled first so it
            // is not reported as 100 % dominance. Example: 60 % on the first of several creditors
            // raises dominance and skips the later checks.
            if (lignes.Count == 1)
            {
                b.Info($"Toute la dette est due à {premier.Fournisseur}.");
            }
            else if (partPremier >= PartDetteDominante)
            {
                b.Attention($"{premier.Fournisseur} concentre {Synthese.Fmt.Pct(partPremier)} des dettes ({Synthese.Fmt.Da(premier.Dette)}).")
                 .Recommander($"Convenir avec {premier.Fournisseur} d'un échéancier de paiement écrit (montant et dates) pour éviter un blocage des livraisons.",
                    prioritaire: false);
            }
            else if (lignes.Count > 5 && partTop5 >= ConcentrationTop5Forte)
            {
                b.Info($"Les 5 premiers créanciers portent {Synthese.Fmt.Pct(partTop5)} de la dette : " +
                       $"{Synthese.Fmt.Liste(lignes.Take(5).Select(r => r.Fournisseur), 5)}.");
            }
            else if (lignes.Count >= 3 && partPremier < PartRepartitionSaine)
            {
                b.Positif($"Dette bien répartie : le premier créancier, {premier.Fournisseur}, n'en porte que {Synthese.Fmt.Pct(partPremier)}.");
            }

            // Dette supérieure au cumul des achats : souvent un paiement non saisi ou un solde de reprise erroné.
            var soldeAnormal = lignes.Where(r => r.Dette > r.TotalAchats && Synthese.Fmt.Part(r.Dette, total) >= PartDetteSignificative).ToList();
            if (soldeAnormal.Count > 0)
            {
                b.Attention("Dette supérieure au total des achats enregistrés chez " +
                           Synthese.Fmt.Liste(soldeAnormal.Select(r => $"{r.Fournisseur} ({Synthese.Fmt.Da(r.Dette)} dus pour {Synthese.Fmt.Da(r.TotalAchats)} d'achats)"), 3) +
                           ".")
                 .Recommander("Vérifier le solde initial et les paiements de ces fournisseurs dans leur fiche : un paiement non saisi ou un solde de reprise erroné gonfle la dette affichée.",
                    prioritaire: false);
            }

            // Gros créanciers peu payés : c'est eux qui mettent l'officine en difficulté
            // (livraisons bloquées, rupture, effet protesté).
            var peuPayes = lignes.Where(r => r.TotalAchats > 0 && r.Dette <= r.TotalAchats
                                             && r.PctPaye < TauxReglementFaible
                                             && Synthese.Fmt.Part(r.Dette, total) >= PartDetteSignificative).ToList();
            if (peuPayes.Count > 0)
            {
                // The level depends on the combined share of these creditors. Example: two of them
                // at 20 % and 15 % give 35 %, which raises the alert level and marks the
                // recommendation as critical.
                bool grave = Synthese.Fmt.Part(peuPayes.Sum(r => r.Dette), total) >= PartPeuPayesPrioritaire;
                string detail = $"Moins de la moitié des achats est réglée chez " +
                                $"{Synthese.Fmt.Liste(peuPayes.Select(r => r.Fournisseur + " (" + Synthese.Fmt.Pct(r.PctPaye) + " réglé)"), 3)} — " +
                                $"{Synthese.Fmt.Da(peuPayes.Sum(r => r.Dette))} restant dus.";
                if (grave) b.Alerte(detail);
                else b.Attention(detail);
                b.Recommander("Programmer des versements réguliers à ces fournisseurs avant de leur passer de nouvelles commandes, et consulter « Stock non payé » pour voir quelle part de cette dette est encore en rayon.",
                    prioritaire: grave);
            }
            else if (lignes.All(r => r.TotalAchats <= 0 || r.PctPaye >= TauxReglementFaible))
            {
                b.Positif("Tous les fournisseurs débiteurs ont été réglés au moins à moitié de leurs achats.");
            }

            return b.Construire();
        }
    }
}
