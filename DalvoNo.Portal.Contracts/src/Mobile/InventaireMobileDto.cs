using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Ligne de la liste des inventaires récents.
///
/// Le <see cref="TotalDiff"/> est facultatif et omis du JSON lorsqu'il n'est pas renseigné.
/// </summary>
public record InventaireDto(
    int Id,
    DateTime DateOuverture,
    string EmployeAffichage,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalDiff,
    int NbLignesComptees);

/// <summary>
/// Requête de validation d'un comptage scanné. L'app envoie uniquement ce qu'elle a scanné ;
/// le traitement métier reste côté serveur.
/// </summary>
/// <param name="InventaireId">Id de l'inventaire</param>
/// <param name="LigneEntreeId">Id de la ligne comptée</param>
/// <param name="QteCompte">Quantité comptée (saisie utilisateur)</param>
/// <param name="DepotId">Dépôt du comptage (optionnel)</param>
public record ValiderComptageRequest(
    int InventaireId,
    int LigneEntreeId,
    decimal QteCompte,
    int? DepotId = null);

/// <summary>
/// Résultat de validation/scan côté serveur. Le total agrégé (<see cref="TotalDiff"/>) est
/// omis du JSON lorsqu'il n'est pas renseigné.
///
/// <c>DejaCompte</c> : true si la ligne avait déjà une quantité comptée avant cette validation.
/// </summary>
public record ComptageResultatDto(
    int LigneEntreeId,
    string? NomCommercial,
    string? Lot,
    decimal QteAvant,
    decimal QteApres,
    decimal QteDiff,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TotalDiff,
    bool DejaCompte);
