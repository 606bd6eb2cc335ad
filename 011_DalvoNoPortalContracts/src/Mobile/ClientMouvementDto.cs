namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un mouvement du detail credit (phase G).
/// </summary>
public record ClientMouvementDto(
    DateTime Date,
    string Type,
    decimal Montant,
    string Observation);
