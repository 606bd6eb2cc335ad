using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

/// <summary>
/// Source unique du libellé d'affichage des opérations de caisse.
/// Factorise la règle métier Crédit accordé / Retour client / Encaissement / Remboursement /
/// Alimentation caisse / Retrait de caisse / Ajustement de solde.
/// </summary>
public static class LibelleOperationCaisse
{
    public const string CreditAccorde      = "Crédit accordé";
    public const string RetourClient       = "Retour client";
    public const string Encaissement       = "Encaissement";
    public const string Remboursement      = "Remboursement";
    public const string AlimentationCaisse = "Alimentation caisse";
    public const string RetraitCaisse      = "Retrait de caisse";
    public const string AjustementSolde    = "Ajustement de solde";
    public const string Annulation         = "Annulation";
    public const string SuffixeAnnulee     = " (annulée)";

    public static string Pour(TypeOperationCaisse type, MotifOperationCaisse motif, decimal montant,
        bool avecClient, bool porteeParVente, bool estAnnulation = false, bool estAnnulee = false)
    {
        // A cancellation entry is always labelled "Annulation", whatever its type, motive or
        // amount, and never gets the cancelled suffix.
        if (estAnnulation)
            return Annulation;

        var libelle = PourOperation(type, motif, montant, avecClient, porteeParVente);
        // Only an operation that was itself cancelled later gets " (annulée)" appended.
        return estAnnulee ? libelle + SuffixeAnnulee : libelle;
    }

    private static string PourOperation(TypeOperationCaisse type, MotifOperationCaisse motif, decimal montant,
        bool avecClient, bool porteeParVente)
    {
        // Explicit motives win over the client, type and sale flags; those flags are only
        // consulted when the motive matches none of these cases.
        switch (motif)
        {
            case MotifOperationCaisse.RetourClient:
                // Le client rend des produits au comptoir → on lui rembourse un montant (négatif en espèces).
                return Remboursement;
            case MotifOperationCaisse.AlimentationCaisse: return AlimentationCaisse;
            case MotifOperationCaisse.RetraitCaisse:      return RetraitCaisse;
            case MotifOperationCaisse.AjustementSolde:    return AjustementSolde;
            case MotifOperationCaisse.ServicePharmacie:
            case MotifOperationCaisse.SolderCreditFamille:
                // The sign decides here: a negative amount is money paid out, zero or positive is
                // money taken in.
                return montant < 0 ? Remboursement : Encaissement;
        }

        if (!avecClient)
            return montant < 0 ? Remboursement : Encaissement;

        // For an outflow with a client, a positive amount is credit extended; zero or negative is
        // a customer return.
        if (type == TypeOperationCaisse.Sortie)
            return montant > 0 ? CreditAccorde : RetourClient;

        // Entrée client : si l'opération est portée par une vente, c'est le remboursement du surplus retourné.
        return porteeParVente ? RetourClient : (montant < 0 ? Remboursement : Encaissement);
    }
}
