/*
 * Immutable records: a supplier header with balance and due date, plus a request holding only a
 * supplier id.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record FournisseurEnteteDto(
    Guid Id,
    string Nom,
    decimal Solde,
    DateTime Echeance);

public record FournisseurEnteteRequest(
    Guid FournisseurId);
