namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Fournisseur pour filtre boîtes.</summary>
public record BoitesOptionFournisseurDto(Guid Id, string Nom);
