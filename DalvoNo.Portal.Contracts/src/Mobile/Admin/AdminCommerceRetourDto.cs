namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Message de retour d'une action, avec un drapeau d'avertissement.
/// </summary>
public record AdminCommerceRetourDto(string Message, bool Avertissement = false);
