/*
 * Positional record for one journal row, with no JSON attributes.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record OrdonnancierJournalDto(
    int Id,
    int NumeroOrdre,
    DateTime Date,
    string Patient,
    string Employe,
    string Statut,
    bool APiecesJustificatives);
