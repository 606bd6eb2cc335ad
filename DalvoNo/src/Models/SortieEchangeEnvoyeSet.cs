/*
 * A SortieSet exit tied by key to one PharmaciePartenaireSet.
 */
namespace DalvoNo.Models;

public class SortieEchangeEnvoyeSet : SortieSet<LigneSortieSet>
{
    public int PharmaciePartenaireSetId { get; set; }

    public virtual PharmaciePartenaireSet PharmaciePartenaireSet { get; set; }
}
