/*
 * Positional record of an account: id, email, name, password-chosen flag and UTC creation time.
 */
namespace DalvoNo.Portal.Contracts.Mobile.Admin;

public record AdminCompteGrossisteDto(
    Guid UserId,
    string Email,
    string Nom,
    bool MotDePasseChoisi,
    DateTime CreeLeUtc);
