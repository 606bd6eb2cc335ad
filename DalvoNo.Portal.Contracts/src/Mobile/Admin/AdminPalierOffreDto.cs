namespace DalvoNo.Portal.Contracts.Mobile.Admin;

/// <summary>
/// Palier de l'offre — le conditionnement acheté ou offert.
/// Lisible est le libellé d'affichage.
/// </summary>
public record AdminPalierOffreDto(int Id, string Lisible);
