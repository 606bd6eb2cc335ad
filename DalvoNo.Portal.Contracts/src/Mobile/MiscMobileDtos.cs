/*
 * Immutable positional records compared by value, holding data only; AbonnementMobileDto nests a
 * read-only list of TarifPlanDto entries.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record OfficineDto(
    Guid Id,
    string Nom,
    string? Adresse,
    string Statut,
    bool AgentEnLigne,
    DateTime? AgentDerniereConnexionUtc,
    string? AgentVersion);

/// <summary>
/// PrixPosteSuppDzd is nullable and may be absent, while PrixDzd is always set.
/// </summary>
public record TarifPlanDto(
    string Code,
    string Nom,
    decimal PrixDzd,
    decimal? PrixPosteSuppDzd,
    int DureeJours);

/// <summary>
/// EssaiExpiration and JoursRestants are nullable, so readers must handle null.
/// </summary>
public record AbonnementMobileDto(
    bool EnEssai,
    bool Expire,
    bool Abonne,
    DateOnly? EssaiExpiration,
    int? JoursRestants,
    IReadOnlyList<TarifPlanDto> Tarifs);
