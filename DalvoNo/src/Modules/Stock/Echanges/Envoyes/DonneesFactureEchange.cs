using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

/// <summary>Une partie (expéditeur ou destinataire) de la facture d'échange.</summary>
public sealed class PartieFactureEchange
{
    /// <summary>
    /// Only the name is expected; the other fields may be null when the party has no such data.
    /// </summary>
    public string Nom { get; init; }
    public string? Responsable { get; init; }
    public string? Adresse { get; init; }
    public string? Telephone { get; init; }
    public string? Nif { get; init; }
    public string? Nis { get; init; }
    public string? Rc { get; init; }
    public string? Ai { get; init; }
}

/// <summary>Une ligne de la facture d'échange (d'une ou plusieurs Sorties regroupées).</summary>
public sealed class LigneFactureEchange
{
    public string Designation { get; init; }
    public string? Lot { get; init; }
    public DateTime? Expiration { get; init; }
    /// <summary>
    /// A decimal quantity allows part boxes; EnUnites tells which unit it counts.
    /// </summary>
    public decimal Quantite { get; init; }
    /// <summary>« u. » (unité) ou « bt. » (boîte).</summary>
    public bool EnUnites { get; init; }
    public decimal PrixUnitaire { get; init; }
    public TypeBonus TypeBonus { get; init; }
    public decimal ValeurBonus { get; init; }
    /// <summary>Total brut de la ligne.</summary>
    public decimal Total { get; init; }
}

/// <summary>Données d'en-tête + lignes de la facture d'échange.</summary>
public sealed class DonneesFactureEchange
{
    public int Numero { get; init; }
    public DateTime Date { get; init; }
    /// <summary>
    /// Both parties start empty rather than null, so a build that skips one still gives an object.
    /// </summary>
    public PartieFactureEchange Expediteur { get; init; } = new PartieFactureEchange();
    public PartieFactureEchange Destinataire { get; init; } = new PartieFactureEchange();
    /// <summary>
    /// Lines start as an empty list, so an invoice with no lines enumerates safely.
    /// </summary>
    public List<LigneFactureEchange> Lignes { get; init; } = [];
    public decimal TotalBrut { get; init; }
    public decimal TotalRemise { get; init; }
    /// <summary>
    /// The totals are stored as given and are not derived from the lines in this class.
    /// </summary>
    public decimal TotalNet { get; init; }
    public string? Observation { get; init; }
}
