/*
 * Immutable records that carry invoice header and line data for import, along with supplier and
 * depot entries, and that compare by value.
 */
namespace DalvoNo.Portal.Contracts.Mobile;

public record LectureFactureDto(
    string FournisseurImprime,
    string NumeroLu,
    string DateLue,
    string TypeLu,
    bool RemiseGlobaleLue,
    decimal RemiseLue,
    decimal TotalNetImprime,
    decimal TotalPpaImprime,
    decimal TotalShpImprime);

/// <summary>
/// ProduitPropose is nullable, so a line may carry no product; Lot and Expiration stay unparsed
/// strings.
/// </summary>
public record LectureLigneDto(
    Guid? ProduitPropose,
    decimal Qte,
    string Lot,
    string Expiration,
    decimal PrixHt,
    decimal Ppa,
    decimal Shp);

public record FournisseurImportDto(Guid Id, string Nom);

public record DepotImportDto(int Id, string Nom, bool Principal);
