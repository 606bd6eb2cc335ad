using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Un service pharmacie facturé dans un acte de vente mobile.
/// </summary>
/// <param name="ServicePharmacieId">FK CTX_SERVICEPHARMACIE — service à facturer.</param>
/// <param name="Quantite">Nombre d'actes rendus.</param>
public record ServiceVenteRequest(
    int ServicePharmacieId,
    [property: JsonConverter(typeof(JsonFlexibleIntConverter))] int Quantite);
