using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    /// <summary>
    /// Choix d'un produit à l'appel, avec un aperçu (indices de passerelle) chargé
    /// À LA DEMANDE — à l'ouverture de la liste déroulante — et non pour tous les
    /// éligibles d'un coup : une requête reporting par produit eligible gelait l'UI
    /// (plusieurs secondes au téléchargement) pour une info purement décorative.
    /// </summary>
    public sealed class ProduitAppelEntry : BindableBase
    {
        private readonly Func<Guid, Task<LigneCommandeSet?>> _detailsLoader;
        private bool _loadStarted;
        private LigneCommandeSet? _details;
        private bool _isLoading;

        /// <summary>
        /// The loader is kept and not called, so building many entries costs no query.
        /// </summary>
        public ProduitAppelEntry(Guid id, string value, Func<Guid, Task<LigneCommandeSet?>> detailsLoader)
        {
            Id = id;
            Value = value;
            _detailsLoader = detailsLoader;
            ChargerApercuCommand = new DelegateCommand(async () => await EnsureDetailsAsync());
        }

        public Guid Id { get; }
        public string Value { get; }
        public LigneCommandeSet? Details { get => _details; private set => SetProperty(ref _details, value); }
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
        public DelegateCommand ChargerApercuCommand { get; }

        /// <summary>
        /// The flag is set before the first await, so repeated dropdown openings start only one
        /// load at a time.
        /// </summary>
        private async Task EnsureDetailsAsync()
        {
            if (_loadStarted) return;
            _loadStarted = true;
            IsLoading = true;
            try { Details = await _detailsLoader(Id); }
            catch { _loadStarted = false; }   // permet de réessayer à la prochaine ouverture
            finally { IsLoading = false; }
        }
    }
}
