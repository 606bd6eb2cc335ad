namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Resultat de l'analyse d'une facture fournisseur photographiee.
/// </summary>
public record LigneFactureAnalyseeDto(
    int Index,                              // ordre de lecture sur la facture
    string Lu,                              // libelle tel qu'ecrit sur la facture
    string Statut,
    Guid? ProduitId,                        // produit propose
    string? ProduitNom,
    IReadOnlyList<ProduitCandidatDto> Candidats,
    decimal Qte,
    decimal QteUg,
    string? Lot,
    string? Expiration,
    decimal PrixHt,
    decimal Ppa,
    decimal Shp,
    decimal Tva,
    decimal Remise,
    string? TypeBonus,
    decimal ValeurBonus,
    decimal TvaLue,
    decimal Net,
    decimal PrixVente,
    bool Incertaine,
    IReadOnlyList<string> Alertes,
    LectureLigneDto LuInitial);             // valeurs brutes de la lecture

/// <summary>
/// Header of an analysed supplier invoice, paired with its LigneFactureAnalyseeDto lines. The
/// supplier id, number and due date are nullable because the reading may not find them, while
/// DateEntree and DepotId always hold a value. FournisseurLu keeps the supplier text as read, next
/// to the matched id and name.
/// </summary>
public record EnTeteFactureAnalyseeDto(
    Guid? FournisseurId,
    string? FournisseurNom,
    string? FournisseurLu,
    bool FournisseurParApprentissage,
    string? Numero,
    DateTime DateEntree,
    string TypePiece,
    bool RemiseGlobale,
    decimal TotalRemiseGlobale,
    DateTime? Echeance,
    decimal TotalNetFacture,                // total lu sur la facture
    int DepotId);
