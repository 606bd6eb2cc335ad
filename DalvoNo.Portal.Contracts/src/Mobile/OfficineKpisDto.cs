/*
 * Mobile KPI payloads: one entry per officine, plus a consolidated record grouping those entries
 * under a shared total.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record OfficineKpisDto(
    Guid OfficineId, 
    string Nom, 
    KpisMobileDto Kpis, 
    OrigineDonnees? Origine, 
    DateTime? GenereLeUtc, 
    string? Indisponible);

/// <summary>
/// DuEffectif and AuEffectif are DateOnly, so the period bounds carry no time of day.
/// </summary>
public record ConsolideMobileDto(
    DateOnly DuEffectif,
    DateOnly AuEffectif, 
    KpisMobileDto Total, 
    IReadOnlyList<OfficineKpisDto> Officines, 
    int Indisponibles);
