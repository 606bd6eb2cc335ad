namespace DalvoNo.Portal.Contracts;

/// <summary>Licence retournée par GET /api/postes/licence.</summary>
public record LicenceDto(
    string LicenseXml,
    string Type,
    string ExpirationDate);
