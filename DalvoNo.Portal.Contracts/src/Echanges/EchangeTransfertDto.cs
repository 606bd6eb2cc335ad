namespace DalvoNo.Portal.Contracts.Echanges;

using System.Text.Json.Serialization;
using DalvoNo.Portal.Contracts.Mobile;

// ============================================================================
// DTOs de PUSH du transfert inter-officines vers le SyncHub cloud.
//
// Canal PUSH pur (pas de pull entrant) : la livraison au destinataire se fait
// via le portail web.
// ============================================================================

/// <summary>
/// Lignes d'un transfert sortant (push vers SyncHub). Porte le lot, la date de
/// peremption et le bonus de chaque ligne. Property names = noms de champs JSON.
/// </summary>
public record EchangeLigneTransfertDto(
    /// <summary>Identifiant du produit.</summary>
    Guid ProduitId,
    string CodeBarreProduit,
    /// <summary>Nom libelle produit (denormalise pour affichage sans JOIN).</summary>
    string NomProduit,
    /// <summary>Numero de lot du produit.</summary>
    string NumLot,
    /// <summary>Date de peremption du lot.</summary>
    DateTime? DatePeremption,
    /// <summary>Quantite sortante.</summary>
    decimal Qte,
    /// <summary>Prix HT unitaire.</summary>
    decimal PrixHt,
    /// <summary>Prix d'achat TTC à la pharmacie emettrice.</summary>
    decimal PrixAchatTtc,
    /// <summary>PPA emetteur.</summary>
    decimal Ppa,
    /// <summary>TVA % emettrice.</summary>
    decimal Tva,
    /// <summary>SHP emetteur (« Supplement Honoraire Pharmaceutique »).</summary>
    decimal Shp,
    /// <summary>Prix de vente TTC emetteur.</summary>
    decimal PrixVente,
    /// <summary>Type de bonus porte par la ligne (null = pas de bonus).</summary>
    TypeBonusMobile? TypeBonus = null,
    /// <summary>Valeur du bonus.</summary>
    decimal ValeurBonus = 0m,
    /// <summary>Total net de la ligne (affichage portail). Peut etre null si le DTO
    /// est construit par un client qui n'a pas reporte sa valeur.</summary>
    // [JsonIgnore(WhenWritingNull)] : le champ totalNetLigne est omis du payload
    // quand il est null, au lieu d'etre envoye avec la valeur null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TotalNetLigne = 0m);

/// <summary>
/// Payload principal du push d'un transfert sortant. Snapshot complet du document
/// cote emetteur.
/// </summary>
public record EchangeTransfertPush(
    /// <summary>Id local de la sortie cote mobile.</summary>
    long SortieLocaleId,
    /// <summary>Pharmacie CIBLE du transfert (autre officine du reseau).</summary>
    Guid DestinatairePharmacieId,
    /// <summary>Reference libre saisie par l'utilisateur (BL / bon de cession).
    /// Nullable.</summary>
    string? Reference,
    DateTime DateDocument,
    decimal TotalNet,
    decimal TotalRemise,
    IReadOnlyList<EchangeLigneTransfertDto> Lignes);
