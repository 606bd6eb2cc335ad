/*
 * Generic sale base that adds the cash paid, the card (TPE) amount, the session link and the cash
 * operations. It also exposes a typed Lignes view over the untyped LigneSortieSets collection. T
 * must be a LigneSortieSet with a parameterless constructor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace DalvoNo.Models {
    public class SortieVenteSet<T> : SortieVenteSetBase where T : LigneSortieSet, new() {
        private decimal versement;
        private decimal montantTPE;
        private int sessionSetId;
        private ICollection<OperationCaisseSet> _operationCaisseSets;
        private SessionSet sessionSet;

        public decimal Versement {
            get => versement;
            set => SetProperty(ref versement, value);
        }
        public decimal MontantTPE {
            get => montantTPE;
            set => SetProperty(ref montantTPE, value);
        }
        [NotMapped]
        public bool PayeParTPE => MontantTPE > 0;
        public int SessionSetId {
            get => sessionSetId;
            set => SetProperty(ref sessionSetId, value);
        }
        public virtual ICollection<OperationCaisseSet> OperationCaisseSets {
            get => _operationCaisseSets;
            set => SetProperty(ref _operationCaisseSets, value);
        }
        public SessionSet SessionSet {
            get => sessionSet;
            set => SetProperty(ref sessionSet, value);
        }
        [NotMapped]
        public ObservableCollection<T> Lignes {
            // Each read builds a new ObservableCollection, so adding to or removing from the
            // result does not change LigneSortieSets. Cast throws InvalidCastException if a stored
            // line is not a T.
            get => new(LigneSortieSets.Cast<T>());
            set {
                // The setter replaces the contents: it clears LigneSortieSets first, then adds
                // each given line in order.
                LigneSortieSets.Clear();
                foreach (var item in value)
                {
                    LigneSortieSets.Add(item);
                }
            }
        }
    }
}
