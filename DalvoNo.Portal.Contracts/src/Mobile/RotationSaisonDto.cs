namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Year-over-year rotation seasonality for a (product × pharmacy).</summary>
public record RotationSaisonDto(
    string Saison,
    bool EstSaisonCourante,
    int AnneeCourante,
    decimal TotalUnites,
    decimal MoyenneMois,
    int AnneePrecedente,
    decimal TotalPrecedent,
    decimal MoyenneMoisPrecedente);
