namespace DalvoNo.Portal.Contracts.Boutique;

// Repeats DisponibiliteVitrine of Boutique/BoutiqueInfos.cs, which is kept (EnStock/DernieresPieces/Epuise, as DalvoNo's DisponibiliteVitrineLocale).
#if DOUBLON_HORS_BUILD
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
#endif

/// <summary>Displayed price and availability of a shop article.</summary>
public record VitrineArticleDto(Guid ProduitId, decimal PrixAffiche, DisponibiliteVitrine Disponibilite);
