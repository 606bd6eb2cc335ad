using System;

namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Un candidat retourné par la recherche dans le catalogue.
/// </summary>
public record AdminProduitCatalogueDto(
    Guid                  Id,
    string                Libelle,
    AdminTypeProduitOffre Type);
