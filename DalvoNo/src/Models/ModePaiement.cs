namespace DalvoNo.Models;

/// <summary>
/// How a supplier is paid.
/// </summary>
public enum ModePaiement
{
    Cash,
    Cheque,
    VirementCompteACompte,
    VirementParTraite,
}
