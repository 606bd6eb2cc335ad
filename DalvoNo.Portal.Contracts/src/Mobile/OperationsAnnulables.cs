using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Corps de <c>GET /api/mobile/caisse/{sessionId}/operations-annulables</c>.
/// <paramref name="SessionSetId"/> doit correspondre au SessionSSM du Set mobile
/// — même garde défensive que pour <see cref="OperationCaisseRequest"/>.
/// </summary>
public record OperationsAnnulablesRequest(int SessionSetId);

/// <summary>
/// Une <c>OperationCaisse</c> réelle, annulable depuis l'app caisse
/// mobile (Versement ou Entrée exceptionnelle créés depuis le mobile). Lecture
/// seule : authentification PIN intermédiaire + annulation dans sa 2ᵉ phase.
/// </summary>
public record OperationAnnulableDto(
    int Id,
    DateTime Date,
    string Libelle,
    decimal Montant,
    decimal MontantTPE,
    string? Client,
    string? Observation,
    string? Document);
