/*
 * Holds one client row in the merge dialog: fields copied from the repository plus a selection
 * flag that reports each real change to the callback given at construction.
 */
using Prism.Mvvm;

namespace DalvoNo.Modules.Clients.Fusion
{
    public class MergeCandidate : BindableBase
    {
        public int Id { get; set; }
        public string? Nom { get; set; }
        public string? Prenom { get; set; }
        public string? NSS { get; set; }
        public string? DateNaissance { get; set; }
        public decimal Solde { get; set; }

        /// <summary>
        /// Trim drops the space left by a missing part, and both parts null give an empty string.
        /// </summary>
        public string NomComplet => $"{Nom} {Prenom}".Trim();

        private bool _isSelected;
        private readonly System.Action<MergeCandidate> _onSelectionChanged;

        public MergeCandidate(System.Action<MergeCandidate> onSelectionChanged)
        {
            _onSelectionChanged = onSelectionChanged;
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The callback fires only on an actual change, so setting the same value again
                // does nothing.
                if (SetProperty(ref _isSelected, value))
                    _onSelectionChanged?.Invoke(this);
            }
        }
    }
}
