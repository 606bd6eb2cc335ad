namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Une offre qu’un pharmacien signale absente : le catalogue annonce un produit
/// que le grossiste ne délivre plus. Le signal du terrain, remonté à l’administrateur.
/// </summary>
public record AdminProduitAbsentDto(
    int LigneId, int OffreId, string Grossiste, string Offre, string Libelle, DateTime SignaleLeUtc);

/// <summary>
/// Les produits absents signalés par les pharmaciens, et la date du dernier catalogue
/// importé (<c>null</c> si aucun).
/// </summary>
public record AdminProduitsAbsentsDto(DateTime? CatalogueImporteLeUtc, IReadOnlyList<AdminProduitAbsentDto> Lignes);
