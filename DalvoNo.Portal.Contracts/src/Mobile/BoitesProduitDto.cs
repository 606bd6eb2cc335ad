namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Ligne de classement produit par boîtes vendues.</summary>
public record BoitesProduitDto(
    int Rang,
    Guid ProduitId,
    string Produit,
    string Type,
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    decimal Benefice,
    int NbVentes,
    double PartCA);
