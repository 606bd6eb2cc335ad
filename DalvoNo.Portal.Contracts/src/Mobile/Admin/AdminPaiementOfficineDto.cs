/*
 * Positional record pairing a Guid Id with a Nom string, compared by value.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminPaiementOfficineDto(Guid Id, string Nom);
