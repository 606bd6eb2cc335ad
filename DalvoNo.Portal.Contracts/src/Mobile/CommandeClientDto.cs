namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// DTO d'une commande client pour la PWA Mobile
/// </summary>
public record CommandeClientDto(
    int Id,
    Guid ProduitId,
    string NomProduit,
    string Client,
    string Telephone,
    decimal Qte,
    DateTime DateDemande,
    decimal PrixAchat,
    StatutCommandeClientMobile Statut,
    Guid? FournisseurId = null,
    string? NomFournisseur = null
);
