using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Requête de vente libre mobile — passée directement par le pharmacien depuis le smartphone.
/// </summary>
/// <param name="SessionSetId">FK COM_SESSIONSET — session mobile créée au début du service.</param>
/// <param name="Lignes">Produits du stock pharmacie à vendre.</param>
/// <param name="MontantTPE">Montant encaissé par carte TPE (0 si espèces).</param>
/// <param name="ClientId">Client CTX (null = client occasionnel).</param>
/// <param name="Versement">Montant versé en espèces.</param>
/// <param name="Remise">Remise appliquée (%).</param>
/// <param name="Services">Services pharmacie rendus (injections, pansements, etc.). Vide ou null si aucun.</param>
/// <param name="PreparationIds">
/// Ids des CTX_Preparation ouvertes (en cours) rattachées à la vente.
/// Vide ou null si aucune préparation ouverte n'est associée.
/// </param>
/// <param name="PsychotropesGeres">
/// Confirmation explicite du pharmacien que les posologies pour produits psychotropes
/// ont été rappelées au client avant la vente.
/// </param>
/// <param name="Photos">
/// Photos d'ordonnances prises par le pharmacien lors du service.
/// Null si aucune photo.
/// </param>
public record VenteLibreRequest(
    int SessionSetId,
    IReadOnlyList<LignePanierRequest> Lignes,
    [property: JsonConverter(typeof(JsonFlexibleDecimalConverter))] decimal MontantTPE = 0m,
    int? ClientId = null,
    [property: JsonConverter(typeof(JsonFlexibleDecimalNullableConverter))] decimal? Versement = null,
    [property: JsonConverter(typeof(JsonFlexibleDecimalConverter))] decimal Remise = 0m,
    IReadOnlyList<ServiceVenteRequest>? Services = null,
    IReadOnlyList<int>? PreparationIds = null,
    bool PsychotropesGeres = false,
    IReadOnlyList<PhotoOrdonnancierRequest>? Photos = null);
