using System;

namespace DalvoNo.Modules.Clients.Credit
{
    /// <summary>
    /// Porte du seuil de crédit : le solde du compte d'un client ne doit pas dépasser le plafond
    /// renseigné. Pur noyau sans UI.
    /// </summary>
    public static class SeuilCreditClient
    {
        /// <summary>
        /// Contribution d'une vente à la dette du client : le reste dû (total net − versement),
        /// ou 0 pour une instance en attente.
        /// </summary>
        public static decimal ContributionAuSolde(decimal totalNet, decimal versement, bool instanceEnAttente)
            => instanceEnAttente ? 0 : totalNet - Math.Max(versement, 0);

        /// <summary>
        /// Le seuil sera-t-il dépassé ? La contribution à la dette de cette vente passe de
        /// <paramref name="contributionEnregistree"/> à <paramref name="contributionVisee"/>.
        /// Null : pas de seuil, pas de hausse de la dette, ou seuil respecté.
        /// </summary>
        public static DepassementSeuilCredit? Evaluer(
            string client, decimal seuil, decimal soldeActuel,
            decimal contributionEnregistree, decimal contributionVisee)
        {
            // A ceiling of 0 or below means there is no limit.
            if (seuil <= 0) return null;
            decimal hausse = contributionVisee - contributionEnregistree;
            // Any change that does not raise the debt is always allowed, even when the balance is
            // already over the ceiling.
            if (hausse <= 0) return null;
            // Reaching the ceiling exactly is still allowed. Example: ceiling 10000, balance 8000,
            // increase 2000 gives 10000, so no overrun.
            if (soldeActuel + hausse <= seuil) return null;
            return new DepassementSeuilCredit(client, seuil, soldeActuel, hausse);
        }

        /// <summary>Vente au crédit : la dette visée est le reste dû.</summary>
        public static DepassementSeuilCredit? EvaluerVente(SituationCredit s, decimal contributionVisee)
            => Evaluer(s.Client, s.Seuil, s.Solde, s.ContributionEnregistree, contributionVisee);

        /// <summary>
        /// Règlement d'une sortie : le versement remplace la contribution enregistrée.
        /// </summary>
        public static DepassementSeuilCredit? EvaluerEncaissement(SituationCredit s, decimal versement)
            => Evaluer(s.Client, s.Seuil,
                soldeActuel: s.Solde - s.ContributionEnregistree,
                contributionEnregistree: 0,
                contributionVisee: s.ContributionEnregistree - Math.Max(versement, 0));

        /// <summary>Vrai quand un seuil est défini et que le solde l'atteint ou le dépasse.</summary>
        public static bool SeuilAtteint(decimal seuil, decimal solde) => seuil > 0 && solde >= seuil;

        /// <summary>Message affiché à l'officinal.</summary>
        public static string Message(DepassementSeuilCredit d)
        {
            string client = string.IsNullOrWhiteSpace(d.Client) ? "Ce client" : d.Client;
            // A balance of zero or below is worded as having no current debt.
            string dette = d.SoldeAvant > 0
                ? $"{client} doit déjà {d.SoldeAvant:N2} DA"
                : $"{client} n'a pas de dette en cours";
            return $"Seuil de crédit dépassé : {dette}, pour un seuil de crédit de {d.Seuil:N2} DA." +
                   System.Environment.NewLine +
                   $"Cette vente laisserait {d.Hausse:N2} DA de plus à son crédit " +
                   $"(dette portée à {d.NouveauSolde:N2} DA)." +
                   System.Environment.NewLine + System.Environment.NewLine +
                   $"Pour rester dans le seuil, le client doit verser au moins {d.AVerserEnPlus:N2} DA de plus.";
        }
    }

    /// <summary>
    /// Ce que la vente laisserait de plus au crédit du client, face à son plafond.
    /// Pure valeur, sans UI.
    /// </summary>
    public sealed record DepassementSeuilCredit(
        string Client,
        decimal Seuil,
        decimal SoldeAvant,
        decimal Hausse)
    {
        /// <summary>La dette du client après la vente, en cas de validation.</summary>
        public decimal NouveauSolde => SoldeAvant + Hausse;

        /// <summary>Le versement minimal du client, en plus de ce qu'il apporte à cette vente.</summary>
        public decimal AVerserEnPlus => NouveauSolde - Seuil;
    }

    /// <summary>
    /// Le compte du client tel que la base le connaît.
    /// </summary>
    /// <param name="Client">Nom du client, pour libeller le message.</param>
    /// <param name="Seuil">Plafond du compte. 0 : aucun contrôle.</param>
    /// <param name="Solde">Dette enregistrée du client.</param>
    /// <param name="ContributionEnregistree">
    /// Contribution à la dette du client déjà enregistrée pour la sortie.
    /// </param>
    public sealed record SituationCredit(
        string Client,
        decimal Seuil,
        decimal Solde,
        decimal ContributionEnregistree);
}
