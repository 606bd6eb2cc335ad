namespace DalvoNo.Modules.CHIFA;

/// <summary>Avertissement CNAS sur une ligne d'insuline, un par nom de produit dans le bandeau.</summary>
public readonly record struct AlerteInsuline(
    string NomProduit,
    string Message);
