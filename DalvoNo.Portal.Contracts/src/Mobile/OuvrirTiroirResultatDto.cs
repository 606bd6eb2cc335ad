namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Résultat d'une ouverture de tiroir : <c>true</c> si le tiroir a été ouvert,
/// <c>false</c> sinon.
/// </summary>
public record OuvrirTiroirResultatDto(bool Ouvert);
