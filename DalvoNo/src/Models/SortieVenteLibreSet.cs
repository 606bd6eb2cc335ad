/*
 * A sale with LigneSortieLibreSet lines, plus service lines and preparation lines. Both extra
 * collections start empty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models
{
    public class SortieVenteLibreSet : SortieVenteSet<LigneSortieLibreSet>
    {
        public SortieVenteLibreSet() {
        }

        private bool _isSelectedForTotal;
        /// <summary>
        /// Excluded from the database mapping, so the selection is never stored.
        /// </summary>
        [NotMapped]
        public bool IsSelectedForTotal {
            get => _isSelectedForTotal;
            set => SetProperty(ref _isSelectedForTotal, value);
        }

        #nullable enable
        /// <summary>
        /// Both collections start as empty ObservableCollection instances rather than null.
        /// </summary>
        public virtual ICollection<LigneServiceVenteLibreSet>? LigneServices { get; set; } = new ObservableCollection<LigneServiceVenteLibreSet>();
        public virtual ICollection<LignePreparationVenteSet>? LignesPreparation { get; set; } = new ObservableCollection<LignePreparationVenteSet>();
        #nullable disable
    }
}
