namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un mouvement du detail credit.
/// </summary>
public record ClientMouvementDto(
    DateTime Date,
    string Type,
    decimal Montant,
    string Observation);
