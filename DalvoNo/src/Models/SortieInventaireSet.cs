/*
 * A SortieSet exit linked to one InventairesSet by InventaireSetId, where the key is a plain int
 * while the navigation is nullable.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;

namespace DalvoNo.Models;

public class SortieInventaireSet : SortieSet<LigneSortieSet>
{
    private int inventaireSetId;
    private InventairesSet? inventairesSet;

    public int InventaireSetId { get => inventaireSetId; set => SetProperty(ref inventaireSetId, value); }
    public virtual InventairesSet? InventairesSet { get => inventairesSet; set => SetProperty(ref inventairesSet, value); }
}
