using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Barème des taux SHP recevables.</summary>
public static class BaremeShp
{
    /// <summary>0%, 1,5%, 2,5%.</summary>
    public static readonly IReadOnlyList<decimal> Valeurs = [0m, 1.5m, 2.5m];
}

/// <summary>Demande d'analyse : <paramref name="ImagesRef"/> = identifiant d'un lot déjà téléversé,
/// <paramref name="Images"/> = images transmises en ligne.</summary>
public record FactureAnalyserRequest(
    string? ImagesRef = null,
    IReadOnlyList<ImageScanDto>? Images = null);

/// <summary>Résultat de l'analyse IA d'une facture.</summary>
public record FactureAnalyseDto(
    bool Valide,
    string? MotifRejet,
    EnTeteFactureAnalyseeDto EnTete,
    IReadOnlyList<LigneFactureAnalyseeDto> Lignes,
    LectureFactureDto Lecture,
    TotauxFactureDto Totaux,
    bool? TotauxConformes,
    IReadOnlyList<string> Notes,
    string? AlerteDoublon,
    IReadOnlyList<FournisseurImportDto> Fournisseurs,
    IReadOnlyList<DepotImportDto> Depots,
    QuotaIaMobileDto Quota);
