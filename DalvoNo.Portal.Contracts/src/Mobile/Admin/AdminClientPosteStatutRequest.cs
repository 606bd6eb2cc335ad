/*
 * Wraps one AdminStatutPoste value, Statut, in an immutable positional record.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientPosteStatutRequest(AdminStatutPoste Statut);
