/*
 * Immutable positional record for one payment row, tying Montant, DatePaiement, Reference and
 * JoursAjoutes to a PharmacieId and PlanId.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminPaiementLigneDto(
    long Id,
    Guid PharmacieId,
    string Pharmacie,
    int PlanId,
    string Formule,
    decimal Montant,
    DateOnly DatePaiement,
    string Reference,
    int JoursAjoutes);
