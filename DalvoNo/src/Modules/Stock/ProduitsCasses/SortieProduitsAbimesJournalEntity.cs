/*
 * One row of the damaged-products journal: the header values of a write-off plus a line view
 * model. Assigning that view model raises a change notification, so a detail view can bind to it.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Sorties.LignesSorties;
using System;
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    internal class SortieProduitsAbimesJournalEntity : BindableBase, IPKable, IPKable<int>
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal TotalSortie { get; set; }
        public string? Observation { get; set; } = null;
        public string? Employe { get; set; } = null;

        private LigneSortieViewModel<LigneSortieSet> _ligneSortieViewModel;
        public LigneSortieViewModel<LigneSortieSet> LigneSortieViewModel { get => _ligneSortieViewModel; internal set { _ligneSortieViewModel = value; RaisePropertyChanged(); } }
    }
}
