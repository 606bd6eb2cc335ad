using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Une ligne de la décomposition : le titre de la famille, la valeur totale de la dimension,
/// et la ventilation en 3 catégories.
/// </summary>
public record ValeurStockDimensionDto(
    string Titre,
    decimal Total,
    decimal Medicament,
    decimal Parapharmacie,
    decimal Ingredients);

/// <summary>
/// Statistiques de valeur du stock : le nombre de références, les dimensions ventilées
/// et une synthèse facultative.
/// </summary>
public record ValeurStockStatsDto(
    int NbReferences,
    IReadOnlyList<ValeurStockDimensionDto> Dimensions,
    SyntheseStatDto? Synthese = null);
