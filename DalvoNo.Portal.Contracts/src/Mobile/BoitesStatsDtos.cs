namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Une ligne du classement "Par fournisseur".</summary>
public record BoitesFournisseurDto(
    int Rang,
    Guid FournisseurId,
    string Fournisseur,
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    decimal Benefice,
    int NbVentes,
    int NbProduits,
    double PartCA,
    double PartBoites);

/// <summary>Une ligne du classement "Par client".</summary>
public record BoitesClientDto(
    int Rang,
    int ClientId,
    string Client,
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    decimal Benefice,
    int NbVentes,
    int NbProduits,
    decimal Especes,
    decimal Tpe,
    DateOnly? DernierAchat,
    double PartCA);

/// <summary>Une ligne du classement "Par DCI".</summary>
public record BoitesDciDto(
    int Rang,
    int DciId,
    string Dci,
    decimal Boites,
    decimal CA,
    decimal CoutAchat,
    decimal Benefice,
    int NbVentes,
    int NbProduits,
    double PartCA,
    double PartBoites);
