/*
 * Records product merges as sync entities keyed by Guid, and separately notes when a merge has
 * been applied. The merge record notifies changes on its four business fields, while its sync
 * fields are plain auto-properties.
 */
using Prism.Mvvm;
using Sync.Library.Interfaces;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models;

/// <summary>
/// Enregistrement d'une fusion de produits :
/// le gagnant a absorbé le perdant.
/// </summary>
public class ProduitMergeSet : BindableBase, IPKable<Guid>, ISyncEntity<Guid>
{
    private Guid id;
    public Guid Id
    {
        get { return id; }
        set { SetProperty(ref id, value); }
    }

    private Guid loserProduitId;
    public Guid LoserProduitId
    {
        get { return loserProduitId; }
        set { SetProperty(ref loserProduitId, value); }
    }

    private Guid winnerProduitId;
    public Guid WinnerProduitId
    {
        get { return winnerProduitId; }
        set { SetProperty(ref winnerProduitId, value); }
    }

    /// <summary>
    /// The Utc in the name is only a convention; a DateTime of any Kind can be assigned.
    /// </summary>
    private DateTime mergedAtUtc;
    public DateTime MergedAtUtc
    {
        get { return mergedAtUtc; }
        set { SetProperty(ref mergedAtUtc, value); }
    }

    public DateTime LastModified { get; set; }
    public bool IsDeleted { get; set; }
    public long Version { get; set; }
    public bool IsSync { get; set; }
}

/// <summary>
/// Records that a product merge has been applied.
/// </summary>
public class ProduitMergeApplied
{
    /// <summary>
    /// A plain class without BindableBase or a key interface. MergeId is a bare Guid, with no
    /// navigation property to the merge record.
    /// </summary>
    public Guid MergeId { get; set; }
    public DateTime AppliedAtUtc { get; set; }
}
