namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

/// <summary>
/// Étapes d'une photo soumise au service de taxonomie : en attente, en cours, puis la réponse
/// (approuvée, doublon, rejetée) ou l'échec, et enfin confirmée une fois le produit provisionné.
/// </summary>
public enum SubmissionItemStatus
{
    Pending,
    Processing,
    Approved,
    Duplicate,
    Rejected,
    Failed,
    Confirmed
}
