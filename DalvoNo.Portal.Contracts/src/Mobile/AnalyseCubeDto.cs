/*
 * Immutable records carry one cube analysis result: two dates, measure and granularity strings,
 * optional axes, label lists, cells, a series, decimal totals and optional extra lists.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Synthese and Fournisseurs default to null, so callers may omit them; Composantes and
/// Ventilations are nullable but must still be passed explicitly.
/// </summary>
public record AnalyseCubeDto(
    DateOnly Du,
    DateOnly Au,
    string Mesure,
    string Granularite,
    string? AxeLigne,
    string? AxeColonne,
    IReadOnlyList<string> Lignes,
    IReadOnlyList<string> Colonnes,
    IReadOnlyList<CelluleCubeDto> Cellules,
    IReadOnlyList<PointCubeDto> Serie,
    IReadOnlyList<ComposanteCubeDto>? Composantes,
    IReadOnlyList<VentilationCubeDto>? Ventilations,
    decimal Total,
    decimal TotalCA,
    decimal TotalCoutAchat,
    decimal TotalMarge,
    decimal TotalMajoration,
    decimal TotalFae,
    int TotalNbLignes,
    SyntheseStatDto? Synthese = null,
    IReadOnlyList<AnalyseFournisseurDto>? Fournisseurs = null);

/// <summary>
/// Each entry pairs a string Id with a Nom.
/// </summary>
public record AnalyseFournisseurDto(
    string Id,
    string Nom);
