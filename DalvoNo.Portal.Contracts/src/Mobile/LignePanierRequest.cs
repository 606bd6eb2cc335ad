using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Une ligne du panier de vente mobile — produit du stock pharmacie ou article en vrac.</summary>
/// <param name="LigneEntreeId">FK GES_LIGNEENTREE — défini uniquement pour les produits du stock pharmacie.</param>
/// <param name="Qte">Quantité demandée (entière pour les stocks, décimale pour le vrac).</param>
/// <param name="EnVrac">True si l'article provient du catalogue vrac.</param>
/// <param name="SaisieManuelle">True si l'article a été saisi manuellement (ni stock pharmacie ni vrac catalogue).</param>
public record LignePanierRequest(
    int LigneEntreeId,
    [property: JsonConverter(typeof(JsonFlexibleDecimalConverter))] decimal Qte,
    bool EnVrac = false,
    bool SaisieManuelle = false);
