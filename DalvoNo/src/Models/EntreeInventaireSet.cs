namespace DalvoNo.Models;

/// <summary>
/// The entry that holds the lots found during an inventory; at most one per inventory.
/// </summary>
public class EntreeInventaireSet : EntreeSet
{
    private int? inventairesSetId;
    public int? InventairesSetId { get => inventairesSetId; set => SetProperty(ref inventairesSetId, value); }
}
