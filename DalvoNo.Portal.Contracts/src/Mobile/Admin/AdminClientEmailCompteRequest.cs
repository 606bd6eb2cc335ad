/*
 * Carries NouvelEmail and the EnvoyerConfirmation flag as one immutable positional record.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientEmailCompteRequest(
    string NouvelEmail,
    bool EnvoyerConfirmation);
