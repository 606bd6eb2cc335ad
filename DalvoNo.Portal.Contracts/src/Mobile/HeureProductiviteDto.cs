/*
 * Immutable record holding a revenue amount and a sale count for one integer hour.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record HeureProductiviteDto(
    int Heure,
    decimal CA,
    int NbVentes);
