using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Trace;

/// <summary>
/// Vue en lecture sur une <see cref="LigneSortie"/> — destination d’un lot via une sortie.
/// Couvre les ventes, prélèvements, transferts et casses.
/// </summary>
public sealed record SortieSource
{
    /// <summary>Id de la ligne de sortie.</summary>
    public int LigneSortieId { get; init; }

    /// <summary>Id de la sortie parente.</summary>
    public int SortieId { get; init; }

    /// <summary>Nature de la sortie (Vente, Prelevement, Casse, ChangementDepot).</summary>
    public NatureSortie Nature { get; init; }

    /// <summary>Date de la sortie.</summary>
    public DateTime Date { get; init; }

    /// <summary>Numéro d’imprimé (ticket de caisse, prélèvement, etc.).</summary>
    public string? Numero { get; init; }

    /// <summary>Indique si la vente est encore à l’état d’attardé.</summary>
    public bool IsInstance { get; init; }

    /// <summary>Indique si un attardé a été encaissé (<see cref="Sortie.DateReglement"/> non null).</summary>
    public bool IsInstanceReglee { get; init; }

    /// <summary>Id du client (null pour vente comptoir ou non-Vente).</summary>
    public int? ClientId { get; init; }

    /// <summary>Nom abrégé du client (null pour vente comptoir ou non-Vente).</summary>
    public string? Client { get; init; }

    /// <summary>Partenaire associé à la sortie (assurance, organisme tiers payant, etc.).</summary>
    public string? Partenaire { get; init; }

    /// <summary>Employé caissier ou demandeur.</summary>
    public string? Employe { get; init; }

    /// <summary>Quantité sortie en packages decimal.</summary>
    public decimal Qte { get; init; }

    /// <summary>Prix de vente unitaire en DH TTC — sert à calculer la marge.</summary>
    public decimal PrixVente { get; init; }

    /// <summary>Prix d’achat unitaire en DH TTC (prix d’achat du lot).</summary>
    public decimal PrixAchat { get; init; }

    /// <summary>Indique si la sortie provient d’une vente au détail (l’exploitation du package est en cours).</summary>
    public bool IsVrac { get; init; }

    /// <summary>Quantité en unités (= <see cref="Qte"/> × <see cref="Lot.Conditionnement"/>).</summary>
    public decimal QteUnites { get; init; }

    /// <summary>Inventaire à l’origine de la sortie.</summary>
    public int? InventaireId { get; init; }

    /// <summary>Motif (prélèvement) ou observation (casse). Null pour vente et transfert.</summary>
    public string? Observation { get; init; }
}
