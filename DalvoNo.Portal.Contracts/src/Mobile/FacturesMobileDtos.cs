namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Requete de creation d'une entree / d'une facture fournisseur depuis
/// la tablette : un fournisseur et un depot pour toute la piece, les
/// lignes a enregistrer et le snapshot de lecture d'origine.
/// </summary>
public record FactureCreerEntreeRequest(
    Guid FournisseurId,
    string Numero,
    DateTime DateEntree,
    string TypePiece,
    bool RemiseGlobale,
    decimal TotalRemiseGlobale,
    DateTime? Echeance,
    decimal TotalNetFacture,
    int DepotId,

    // === LIGNES ===
    IReadOnlyList<LigneFactureAEnregistrerDto> Lignes,

    // === SNAPSHOT D'ORIGINE ===
    LectureFactureDto Lecture
);

/// <summary>
/// Ligne a enregistrer : 1 produit = 1 prix = 1 TVA scalaire, avec la
/// lecture d'origine de la ligne.
/// </summary>
public record LigneFactureAEnregistrerDto(
    Guid ProduitId,
    string Lu,
    decimal Qte,
    decimal QteUg,
    string Lot,
    string Expiration,
    decimal PrixHt,
    decimal Ppa,
    decimal Shp,
    decimal TvaLue,
    decimal Remise,
    string TypeBonus,
    decimal ValeurBonus,
    LectureLigneDto LuInitial
);

/// <summary>Reponse a l'enregistrement d'une facture : identifiant de
/// l'entree creee, libelle, nombre de lignes et totaux.</summary>
public record FactureEntreeCreeeDto(
    int EntreeId,
    string Libelle,
    int NbLignes,
    TotauxFactureDto Totaux
);
