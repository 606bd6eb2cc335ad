/*
 * Holds one partner pharmacy row for the merge dialog, including its optional portal link. Each
 * real change to its checkbox is reported to the owning view model through the callback given at
 * construction.
 */
using Prism.Mvvm;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies.Fusion
{
    public class PharmacieMergeCandidate : BindableBase
    {
        private readonly Action<PharmacieMergeCandidate>? _onSelectionChanged;

        public PharmacieMergeCandidate(Action<PharmacieMergeCandidate>? onSelectionChanged)
        {
            _onSelectionChanged = onSelectionChanged;
        }

        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string? Telephone { get; set; }
        public bool Actif { get; set; }
        public decimal SoldeGlobal { get; set; }
        private bool _isSelected;

        /// <summary>
        /// Null means no portal link; the view model's conflict check compares only non-null
        /// values.
        /// </summary>
        public Guid? PortalPharmacieId { get; set; }

        public string StatutLabel => Actif ? "Active" : "Ancienne";

        /// <summary>Pharmacie reliée au portail partenaires (échanges en ligne) — visuel, comme le tag « Lié » d'un prestataire.</summary>
        public string LienLabel => PortalPharmacieId.HasValue ? "Liée" : string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            // The callback fires only when SetProperty reports an actual change, so repeated
            // assignments stay silent.
            set { if (SetProperty(ref _isSelected, value)) _onSelectionChanged?.Invoke(this); }
        }
    }
}
