using System;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Lot éligible à un retour fournisseur. Les champs produit (NomCommercial,
/// PrixVente, etc.) sont portés par le lot, pas par la cible.
///
/// <para>
/// Convention DateTime : <c>Expiration</c> est <c>DateTime?</c>.
/// Mapping JSON en ISO 8601.
/// </para>
/// </summary>
public record LotRetourDto(
    int LigneEntreeId,
    string? CodeBarre,
    string NomCommercial,
    string Lot,
    DateTime? Expiration,
    decimal PrixVente,
    decimal PrixVrac,
    int NbrUnitesParConditionnement,
    decimal QteSortie
);
