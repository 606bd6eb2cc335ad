namespace DalvoNo.Portal.Contracts.Boutique;

/// <summary>
/// Explicit values keep each member's integer fixed even if members are reordered.
/// </summary>
public enum DisponibiliteVitrine
{
    I = 0,
    II = 1,
    III = 2,
    IV = 3,
    Hors = 4,
}

/// <summary>Displayed price and availability of a shop article.</summary>
public record VitrineArticleDto(Guid ProduitId, decimal PrixAffiche, DisponibiliteVitrine Disponibilite);
