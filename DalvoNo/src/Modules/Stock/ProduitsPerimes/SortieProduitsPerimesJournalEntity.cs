/*
 * Flat row for the journal of expired-product removals, with id, dates, employee name, total and
 * observation as plain properties. It also carries a line view model that only code in the same
 * assembly can set. That property is the only one that raises a change notification, so bindings
 * to the others don't see later edits.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Modules.Stock.ProduitsPerimes;
using System;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    public class SortieProduitsPerimesJournalEntity : BindableBase, IPKable<int>, IPKable
    {
        private LigneSortieViewModel<Models.LigneSortieSet> _ligneSortieViewModel;

        public int Id { get; set; }

        public DateTime Date { get; set; }

        public DateTime CreatedAt { get; set; }

        public string Employe { get; set; }

        public decimal TotalSortie { get; set; }

        public string Observation { get; set; }

        public LigneSortieViewModel<Models.LigneSortieSet> LigneSortieViewModel
        {
            get => _ligneSortieViewModel;
            internal set
            {
                _ligneSortieViewModel = value;
                RaisePropertyChanged(nameof(LigneSortieViewModel));
            }
        }
    }
}
