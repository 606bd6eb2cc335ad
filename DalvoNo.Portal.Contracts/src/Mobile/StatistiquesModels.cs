/*
 * Immutable records shaping mobile statistics payloads: a stock summary nests lot, shortage and
 * dormant lists plus an optional synthesis of findings and recommendations, beside a dashboard
 * request and its totals.
 */
using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Synthese alone defaults to null, so callers may omit it; every other member is positional and
/// required.
/// </summary>
public record StockPeremptionStatsDto(decimal ValeurCout, decimal ValeurVente, int NbReferences, decimal ValeurPerimes, decimal ValeurProchePeremption, int NbRuptures, int SeuilJours, IReadOnlyList<StockLotPeremptionDto> DetailPeremption, int NbPerimes, int NbProches, IReadOnlyList<RuptureStockDto> Ruptures, IReadOnlyList<DormantStockDto> Dormants, SyntheseStatDto? Synthese = null);
public record ConstatStatDto(string Niveau, string Texte);
public record RecommandationStatDto(bool Prioritaire, string Texte);
public record SyntheseStatDto(IReadOnlyList<ConstatStatDto> Constats, IReadOnlyList<RecommandationStatDto> Recommandations);
/// <summary>
/// Both date bounds default to null, so an empty request is valid.
/// </summary>
public record StatsTableauBordRequest(DateOnly? Du = null, DateOnly? Au = null);
public record TableauBordKpisDto(decimal CA, decimal Marge, decimal CoutAchat, decimal Unites, int NbVentes, int NbLignes);
