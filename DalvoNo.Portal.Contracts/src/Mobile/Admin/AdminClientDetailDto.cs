/*
 * Immutable detail of one client for mobile admin use, made of scalar fields, nullable optional
 * values and four read-only lists of related rows.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Record equality compares the four list members by reference, so two instances with equal list
/// contents are still unequal.
/// </summary>
public record AdminClientDetailDto(
    Guid Id,
    string Nom,
    AdminStatutPharmacie Statut,
    string Email,
    bool EmailConfirme,
    string? Telephone,
    string? Adresse,
    string? RC,
    string? NIF,
    string? Wilaya,
    DateTime InscritLeUtc,
    string? FactureExtension,
    DateOnly? ValiditeExpiration,
    bool ValiditeEstEssai,
    bool ValiditeEnCours,
    int? PlanId,
    string? Formule,
    int? PostesAutorises,
    bool PostesIllimites,
    int PlacesOccupees,
    IReadOnlyList<AdminClientPosteDto> Postes,
    IReadOnlyList<AdminPaiementLigneDto> Paiements,
    IReadOnlyList<AdminFormuleChoixDto> Formules,
    IReadOnlyList<AdminFormuleChoixDto> FormulesPayantes);
