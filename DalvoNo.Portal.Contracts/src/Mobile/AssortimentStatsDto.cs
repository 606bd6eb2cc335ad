namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Agrège les 4 stats assortiment en un seul DTO retourné par l'endpoint unique
/// `GET /pharmacien/stats-assortiment?du={date}&au={date}`.
/// Objectif : 4 calls réseau → 1 (gain mobile significatif).
/// </summary>
public record AssortimentStatsDto(
    DateOnly Du,
    DateOnly Au,
    int NbA,
    int NbB,
    int NbC,
    decimal CaA,
    decimal CaTotal,
    IReadOnlyList<ProduitAbcDto> Abc,
    IReadOnlyList<ProduitPerfDto> TopProduits,
    IReadOnlyList<QuadrantStatDto> Matrice,
    /// Synthèse : indicateurs assortiment (taux référencement,
    /// CP, densité par rayon, BCJ, R/H top90). Null si NbJours=0 (période sans
    /// données) — fallback côté UI sur le bandeau KPI global uniquement.
    SyntheseStatDto? Synthese = null,
    /// CA du segment B (50-80% cumul CA), en dt.
    decimal? CaB = null,
    /// CA du segment C (>80% cumul CA), en dt.
    decimal? CaC = null);
