namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Fiche fournisseur, version compacte pour l'affichage mobile.
/// </summary>
public record FournisseurDto(Guid Id, string Nom, decimal Solde);
