namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Option minimale (groupe / plateforme / ...) pour peupler les selecteurs
/// du portail cote liste.
/// </summary>
public record AdminLookupDto(int Id, string Nom);
