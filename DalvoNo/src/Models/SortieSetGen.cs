/*
 * Provides the same typed Lignes view over LigneSortieSets as SortieSet, in a separate generic
 * type.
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

public class SortieSetGen<T> : SortieBase, IPKable, IPKable<int> where T : LigneSortieSet, new()
{
    [NotMapped]
    public ObservableCollection<T> Lignes
    {
        get => new ObservableCollection<T>(LigneSortieSets.Cast<T>());
        set
        {
            // Setting Lignes replaces the whole content: the existing lines are cleared, then each
            // given line is added in order to the same collection instance.
            LigneSortieSets.Clear();
            foreach (var ligne in value)
                LigneSortieSets.Add(ligne);
        }
    }
}
