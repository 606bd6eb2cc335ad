using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Notifications;

/// <summary>
/// Payload d'une notification de vente saisie manuellement : sortie
/// concernée, produit et quantité.
/// </summary>
public record VenteSaisieManuelleData(
    int SortieId,
    Guid ProduitId,
    string NomProduit,
    decimal Qte);
