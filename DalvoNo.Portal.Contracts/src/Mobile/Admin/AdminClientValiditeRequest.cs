/*
 * Only ValiditeEstEssai is required; ValiditeExpiration (date without time), PlanId and
 * PostesAutorises may be null.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientValiditeRequest(
    DateOnly? ValiditeExpiration,
    bool ValiditeEstEssai,
    int? PlanId,
    int? PostesAutorises);
