/*
 * Only Nom is non-nullable; Adresse, RC, NIF and Telephone may be null.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminClientInfoRequest(
    string Nom,
    string? Adresse,
    string? RC,
    string? NIF,
    string? Telephone);
