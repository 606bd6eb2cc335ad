namespace DalvoNo.Models;

/// <summary>
/// Availability of a product at a wholesaler.
/// </summary>
public enum DisponibiliteFournisseur
{
    INCONNU,
    DISPONIBLE,
    DISPONIBLE_QUOTA,
    NON_DISPONIBLE,
    RUPTURE,
}
