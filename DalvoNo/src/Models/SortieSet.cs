/*
 * Gives SortieBase a typed Lignes view over its LigneSortieSets.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;
using System.Linq;

namespace DalvoNo.Models;

public class SortieSet<T> : SortieBase, IPKable, IPKable<int> where T : LigneSortieSet, new()
{
    [NotMapped]
    public ObservableCollection<T> Lignes
    {
        // Each read builds a new collection, so adding to the result leaves LigneSortieSets
        // unchanged, and Cast throws if a stored line is not a T.
        get => new ObservableCollection<T>(LigneSortieSets.Cast<T>());
        set
        {
            LigneSortieSets.Clear();
            foreach (var ligne in value)
                LigneSortieSets.Add(ligne);
        }
    }
}
