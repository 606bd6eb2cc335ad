namespace DalvoNo.Modules.Produits;

/// <summary>Projection légère d'un produit disponible, pour l'UI "Fusionner les doublons"
/// (sélection de la copie à conserver). Pas l'entité EF complète pour ne pas charger le graphe.</summary>
/// <param name="Id">Identifiant du produit.</param>
/// <param name="NomCommercial">Nom commercial du médicament.</param>
/// <param name="Type">Type du médicament.</param>
/// <param name="Fabricant">Fabricant / laboratoire.</param>
/// <param name="QteStock">Quantité en stock.</param>
/// <param name="Actif">Statut actif.</param>
/// <param name="CodeCNAS">Code CNAS (renseigné uniquement pour un produit conventionné).</param>
/// <param name="TarifRef">Tarif de référence.</param>
public sealed record ProduitMergeRow(
    Guid Id,
    string NomCommercial,
    string Type,
    string Fabricant,
    decimal QteStock,
    bool Actif,
    string? CodeCNAS,
    decimal? TarifRef);
