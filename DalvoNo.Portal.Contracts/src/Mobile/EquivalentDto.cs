namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>One equivalent product the cashier may propose as a substitute.</summary>
public record EquivalentDto(
    Guid ProduitId,
    string NomProduit,
    string Fabricant,
    decimal QteStock,
    decimal RotationMensuelle,
    decimal QteACommander,
    string TypeLabel);
