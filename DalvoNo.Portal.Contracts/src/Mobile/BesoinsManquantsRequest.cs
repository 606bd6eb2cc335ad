/*
 * Record with one flag, Commandes, which defaults to false when omitted.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record BesoinsManquantsRequest(bool Commandes = false);
