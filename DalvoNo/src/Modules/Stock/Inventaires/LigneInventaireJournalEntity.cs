/*
 * Flat display row for one inventory journal line, filled by projection from LigneInventaireSet;
 * outside its assembly only Id can be set.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Une ligne du journal de l'inventaire aplatie pour l'affichage.
/// </summary>
public class LigneInventaireJournalEntity : IPKable, IPKable<int>
{
    public int Id { get; set; }
    public int InventaireSetId { get; internal set; }
    public string? Depot { get; internal set; }
    public string? NomCommercial { get; internal set; }
    public decimal Prix { get; internal set; }
    public string Lot { get; internal set; } = null!;
    public DateTime? Expiration { get; internal set; }
    public string? CodeBarre { get; internal set; }
    /// <summary>
    /// The projection in LignesInventaireViewModel sets neither NumeroEntree nor Origine, so they
    /// stay null there.
    /// </summary>
    public string? NumeroEntree { get; internal set; }
    public decimal QteAvant { get; internal set; }
    public decimal QteApres { get; internal set; }
    public string? Origine { get; internal set; }

    /// <summary>
    /// Set at count time to QteApres minus QteAvant, with TotalDiff being that times the lot's net
    /// price. For example, 7 before and 5 counted at a net of 3 gives -2 and -6.
    /// </summary>
    public decimal QteDiff { get; internal set; }

    public decimal TotalDiff { get; internal set; }
}
