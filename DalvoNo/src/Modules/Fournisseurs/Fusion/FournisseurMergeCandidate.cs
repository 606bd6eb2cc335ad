/*
 * Holds one supplier row for the merge dialog. Its checkbox state reports each real change back to
 * the owning view model through the callback given at construction.
 */
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Fusion
{
    public class FournisseurMergeCandidate : BindableBase
    {
        private readonly Action<FournisseurMergeCandidate>? _onSelectionChanged;

        public FournisseurMergeCandidate(Action<FournisseurMergeCandidate>? onSelectionChanged)
        {
            _onSelectionChanged = onSelectionChanged;
        }

        public Guid Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string? Telephone { get; set; }
        public TypeFournisseur Type { get; set; }
        public bool Actif { get; set; }
        public decimal Solde { get; set; }

        public string StatutLabel => Actif ? "Actif" : "Ancien";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // SetProperty returns false when the value is unchanged, so the callback fires only on
            // an actual toggle.
            set { if (SetProperty(ref _isSelected, value)) _onSelectionChanged?.Invoke(this); }
        }
    }
}
