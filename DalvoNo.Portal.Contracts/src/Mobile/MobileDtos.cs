using System;
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

/// Ligne de facture extraite par OCR : un article tel qu'il
/// est imprimé sur la facture (nom, conditionnement, QTE, LOT, peremption),
/// à confirmer par le mobiliste avant l'import du bordereau.
public record LigneFactureExtraiteDto(
    string NomCommercial,
    string? Dosage,
    string? Conditionnement,
    decimal Qte,
    string? Lot,
    string? Expiration,
    decimal PrixHt,
    decimal Ppa,
    bool Incertaine,
    string? MotifIncertitude,
    // Colonnes optionnelles de l'en-tête facture.
    decimal QteUg = 0m,
    decimal Shp = 0m,
    decimal Tva = 0m);

/// État du quota d'ingestion IA du mobile (lecture de bordereaux).
public record QuotaIaMobileDto(int Quota, int Utilise)
{
    /// <summary>
    /// Clamped at zero so an overrun (Utilise above Quota) reports no reading left rather than a
    /// negative count; e.g. Quota 50, Utilise 53 gives 0, Quota 50, Utilise 12 gives 38.
    /// </summary>
    public int Restant => Math.Max(0, Quota - Utilise);
}

// ============================================================================
// Provisionnement terrain : capture photo
// ============================================================================

/// <summary>
/// Verdict d'identification d'une capture photo. <c>approved</c> : le
/// serveur a créé la fiche (produit actif avec image). <c>duplicate</c> :
/// le produit existe déjà (<see cref="CatalogueProductId"/> / <see cref="NomCommercial"/>).
/// <c>rejected</c> : la photo n'est pas exploitable (recadrer) — rien créé.
/// </summary>
/// <param name="Synchronise">La fiche vient d'un catalogue partenaire exact (barre GS1 lue / libellé fournisseur reconnu)</param>
public record ProduitIdentifieDto(
    string Verdict,
    Guid? CatalogueProductId,
    string? NomCommercial,
    string? Fabricant,
    string? CategorieNom,
    string? FormeNom,
    string? VerdictReason,
    bool Synchronise = false,
    bool PrixHtRecu = false)
{
    /// <summary>
    /// Exact, case-sensitive match on the wire value; "Approved" or any other spelling is neither
    /// approved nor duplicate, so callers treat it like a rejection.
    /// </summary>
    public bool EstApprouve => Verdict == "approved";
    /// <summary>
    /// A duplicate carries the existing CatalogueProductId and NomCommercial instead of a newly created
    /// product, so both flags are never true at once.
    /// </summary>
    public bool EstDoublon => Verdict == "duplicate";
}

/// <summary>Réponse d'une provision : un verdict par produit, dans l'ordre de la requête</summary>
public record ProvisionPhotoResponse(IReadOnlyList<ProduitIdentifieDto> Produits);

/// <summary>
/// Requête d'une campagne photo : les JPEG du lot encodés en Base64.
/// </summary>
public record ProduitAPhotographierRequest(IReadOnlyList<string> JpegBase64);

/// <summary>Campagne multi-photos</summary>
public record ProvisionnerLotRequest(IReadOnlyList<ProduitAPhotographierRequest> Produits);
