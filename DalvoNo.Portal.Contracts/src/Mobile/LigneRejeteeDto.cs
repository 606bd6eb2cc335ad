namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Description textuelle d'une ligne rejetée pendant le scan
/// (code-barres inconnu ou stock insuffisant).
/// </summary>
/// <param name="LigneEntreeId">Id GES_LIGNEENTREE ciblé par le scan.</param>
/// <param name="NomCommercial">Nom du produit (ou du vrac) tel qu'il a été rejeté.</param>
/// <param name="Motif">Raison lisible du rejet.</param>
/// <param name="PrixActuel">
/// Prix actuel de l'article au moment du rejet.
/// Null si non renseigné.
/// </param>
/// <param name="QteSortie">
/// Stock disponible au moment du rejet.
/// </param>
public record LigneRejeteeDto(
    int LigneEntreeId,
    string? NomCommercial,
    string Motif,
    decimal? PrixActuel = null,
    decimal? QteSortie = null);
