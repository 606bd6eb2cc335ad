using System;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Produit du catalogue avec seulement les champs essentiels pour l'app mobile.
/// </summary>
public record ProduitCatalogueDto(
    Guid Id,
    string NomCommercial,
    string? CodeBarre,
    decimal QteStock,
    string? Type,
    string? Fabricant);
