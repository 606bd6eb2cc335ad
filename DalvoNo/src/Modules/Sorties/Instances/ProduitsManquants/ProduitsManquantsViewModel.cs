using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Messaging;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Instances.ProduitsManquants
{
    /// <summary>
    /// ViewModel du bloc des produits manquants de l'onglet Instance : saisie, suppression et
    /// bascule "à commander" des lignes, avec notification du pharmacien lors d'un ajout
    /// rattaché à une sortie de vente.
    /// </summary>
    public class ProduitsManquantsViewModel : EntityViewModel<ProduitsManquantsSet>
    {
        private readonly PharmacistNotifier _pharmacistNotifier;
        private SortieVenteChifaSet sortieVente;
        public SortieVenteChifaSet SortieVente
        {
            get => sortieVente;
            set
            {
                // An opened instance lists the missing products saved for it; a new one (Id 0)
                // starts with none.
                if (SetProperty(ref sortieVente, value))
                {
                    var sortieVenteId = value?.Id ?? 0;
                    RefreshPredicate = p => p.SortieVenteId == sortieVenteId;
                    RefreshCommand.Execute();
                }
            }
        }

        /// <summary>
        /// Liste des produits proposés à la saisie, chargée à la première lecture.
        /// </summary>
        private CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<Guid>>, ForeignKeyEntity<Guid>> _produitsLoader;

        /// <summary>
        /// Produits is read through the lazy loader, so the view is told to re-read it once loading
        /// completes.
        /// </summary>
        private void OnLoaderPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_produitsLoader.IsLoaded))
                RaisePropertyChanged(nameof(Produits));
        }

        public ObservableCollection<ForeignKeyEntity<Guid>> Produits
        {
            get
            {
                // The first read of Produits starts the load; until then the returned collection
                // can be empty.
                _produitsLoader.EnsureLoaded();
                return _produitsLoader.Collection;
            }
        }

        /// <summary>Bascule l'état "à commander" d'une ligne déjà saisie.</summary>
        public AppCommand<IPKable<int>> BasculerCommandeCommand
        {
            get;
        }

        /// <summary>Ajoute (ou remplace) le produit manquant saisi.</summary>
        public AppCommand ValidateCommand { get; }

        public ProduitsManquantsViewModel(
            Repository<ProduitsManquantsSet> repository,
            IForeignKeyCacheService foreignKeyCacheService,
            PharmacistNotifier pharmacistNotifier) : base(repository, p => p.Id, foreignKeyCacheService: foreignKeyCacheService)
        {
            _pharmacistNotifier = pharmacistNotifier;
            _produitsLoader = ForeignKeyLoaderFactory.CreateFromSource<ProduitSet, Guid>(
                foreignKeyCacheService,
                p => p.NomCommercial,
                iQueriable => iQueriable.OrderBy(p => p.NomCommercial));
            CurrentProjector = p => new ProduitsManquantsEntitiesProjection
            {
                Id = p.Id,
                ProduitId = p.ProduitId,
                NomCommercial = p.Produit.NomCommercial,
                Qte = p.Qte,
                EstCommande = p.EstCommande,
                DateCommande = p.DateCommande,
            };
            _produitsLoader.PropertyChanged += OnLoaderPropertyChanged;

            ValidateCommand = new AppCommand(async () => await ValiderCommandAction());
            // The argument is cast to the non-generic IPKable, which DeleteActionAsync casts back
            // to IPKable<int>.
            DeleteCommand = new AppCommand<IPKable<int>>(async p => await DeleteActionAsync((IPKable)p));
            BasculerCommandeCommand = new AppCommand<IPKable<int>>(async p => await BasculerCommandeAsync(p));

            NouveauAction();
        }

        /// <summary>
        /// Inverse l'état "à commander" sur l'entité relue en base, puis met à jour la ligne
        /// affichée en place.
        /// </summary>
        private async System.Threading.Tasks.Task BasculerCommandeAsync(IPKable<int> cible)
        {
            // Lines not yet saved (Id zero or below) are ignored, so only stored rows can be
            // toggled.
            if (!(cible is ProduitsManquantsEntitiesProjection ligne) || ligne.Id <= 0)
                return;

            // The entity is re-read before toggling, so the flag is inverted from its stored
            // value, not from the value shown on screen.
            var manquant = await _repository.GetByIdAsync(ligne.Id);
            if (manquant == null)
                return;

            manquant.EstCommande = !manquant.EstCommande;
            // The order date is set when the line becomes ordered and cleared when it goes back.
            manquant.DateCommande = manquant.EstCommande ? DateTime.Now : null;
            await _repository.UpdateAsync(manquant);

            // The displayed line is updated in place instead of being replaced, so the grid keeps
            // its row and selection.
            ligne.EstCommande = manquant.EstCommande;
            ligne.DateCommande = manquant.DateCommande;
        }

        /// <summary>Supprime un produit manquant de la sortie courante — suppression en base + retrait de la grille.</summary>
        private async System.Threading.Tasks.Task DeleteActionAsync(IPKable p)
        {
            if (p != null)
            {
                // Rows with Id zero or below exist only in the grid, so they are removed without
                // any database call.
                if (p.Id > 0)
                {
                    var entity = await _repository.GetByIdAsync(p.Id);
                    if (entity != null)
                    {
                        await _repository.DeleteAsync(entity);
                    }
                }
                ProjectedEntities.Remove(p);
            }
            else
            {
                System.Windows.MessageBox.Show("Impossible de supprimer cet élément.");
            }
        }

        /// <summary>
        /// Saisit le produit manquant dans la base et met à jour la collection d'éléments projetée (pour l'IHM).
        /// </summary>
        private async System.Threading.Tasks.Task ValiderCommandAction()
        {
            // A quantity of zero or below stops validation before anything is stored or shown.
            if (Entity.Qte <= 0)
            {
                MessageBox.Show("Veuillez saisir une quantité valide.", "Erreur de quantité", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Lines are matched by product, so entering the same product again replaces the
            // existing row instead of adding a duplicate; on a saved sale this includes the rows
            // saved with it in this tab, still held as entities.
            var existingIlk = ProjectedEntities.FirstOrDefault(e => e is ProduitsManquantsEntitiesProjection ilkp && ilkp.ProduitId == Entity.ProduitId
                || SortieVente?.Id > 0 && e is ProduitsManquantsSet enregistre && enregistre.ProduitId == Entity.ProduitId);
            if (existingIlk is IPKable pk)
            {
                // The database is updated only when the screen is attached to a saved sale;
                // otherwise only the grid row changes.
                // The row is replaced at the same index, keeping its position in the list.
                int index = ProjectedEntities.IndexOf(pk);
                if (SortieVente != null && SortieVente.Id > 0)
                {
                    // The row already saved for this product takes the new quantity; the form's
                    // Entity (Id 0) would be inserted as a second row.
                    var existant = await _repository.GetByIdAsync(pk.Id);
                    existant.Qte = Entity.Qte;
                    await _repository.UpdateAsync(existant);
                    ProjectedEntities[index] = await _repository.GetProjectedByIdAsync(CurrentProjector, existant.Id);
                }
                else
                    ProjectedEntities[index] = CurrentProjector.Compile().Invoke(Entity);
            }
            else
            {
                if (SortieVente != null && SortieVente.Id > 0)
                {
                    Entity.SortieVenteId = SortieVente.Id;
                    await _repository.AddAsync(Entity);
                    // The row is re-read through the projector after insertion so that it carries
                    // the Id assigned by the database.
                    ProjectedEntities.Add(await _repository.GetProjectedByIdAsync(CurrentProjector, Entity.Id));
                    // The product name is filled in before the notification so the pharmacist sees
                    // a name and not only an identifier.
                    if (Entity.NomCommercial is null)
                        Entity.NomCommercial = Produits.FirstOrDefault(f => f.Id == Entity.ProduitId)?.Value;
                    // Only new products on a saved sale trigger the notification; updates and rows
                    // without a sale do not.
                    await _pharmacistNotifier.NotifyMissingProductsAsync(SortieVente, new JustOneMessage<ProduitsManquantsSet>(Entity));
                }
                else
                {
                    // Without a saved sale, the entity itself is kept in the grid with no database
                    // write.
                    Entity.NomCommercial = Produits.FirstOrDefault(f => f.Id == Entity.ProduitId)?.Value;
                    ProjectedEntities.Add(Entity);
                }
            }
            // The form is reset after every validation that passes the quantity check.
            NouveauAction();
        }
    }

    /// <summary>
    /// Projection d'un produit manquant pour la liste de l'onglet instance : la ligne, son nom commercial
    /// et son état "à commander", modifiable en place.
    /// </summary>
    public class ProduitsManquantsEntitiesProjection : BindableBase, IPKable, IPKable<int>
    {
        private bool estCommande;
        private DateTime? dateCommande;

        public int Id { get; set; }
        public Guid ProduitId { get; set; }
        public string NomCommercial { get; set; } = string.Empty;
        public decimal Qte { get; set; }

        /// <summary>État "à commander" de la ligne de produit manquant.</summary>
        public bool EstCommande
        {
            get => estCommande;
            set => SetProperty(ref estCommande, value);
        }

        public DateTime? DateCommande
        {
            get => dateCommande;
            set => SetProperty(ref dateCommande, value);
        }
    }
}
