/*
 * Shows product returns, meaning sale lines with a negative quantity, in a journal tab, and
 * registers that tab for Prism navigation. The view model uses one predicate both as its refresh
 * filter and as the search's injected predicate. It projects each line to
 * RetourProduitJournalEntity with the sign of the quantity flipped. The static AppCommand
 * navigates TabRegion to the view on the UI dispatcher. RetoursProduitsModule.RegisterTypes pairs
 * the view with this view model so that this navigation can resolve both.
 */
using Prism.Common;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock.Fiche;
using System.Linq.Expressions;

namespace DalvoNo.Modules.Stock.RetourProduits
{
    /// <summary>
    /// Interaction logic for RetourProduitsJournalView.xaml
    /// </summary>
    public partial class RetourProduitsJournalView : TabItem
    {
        public RetourProduitsJournalView()
        {
            InitializeComponent();
        }
    }

    [SecureResource("RetourProduitsJournal")]
    public class RetourProduitsJournalViewModel : EntityViewModel<LigneSortieSet>, INavigationAware, IViewModelHeader
    {
        /// <summary>
        /// A sale line counts as a return only when Qte is below zero, so lines with a zero
        /// quantity are excluded.
        /// </summary>
        private static readonly Expression<Func<LigneSortieSet, bool>> RetourPredicate =
    l => l.Qte < 0;

        public RetourProduitsJournalViewModel(Repository<LigneSortieSet> repository,
            SearchViewModel<LigneSortieSet> searchViewModel)
            : base(repository, l => l.Id, searchViewModel: searchViewModel)
        {
            // Returns are stored as negative quantities, so a line with Qte = -3 is shown as 3.
            // Origine holds the supplier name for a supplier entry, the partner pharmacy name for
            // a received exchange, and an empty string for any other entry type. CreeParAffichage
            // shows "Admin" when the sale has no creating employee; otherwise it shows Nom and
            // Prenom joined by a space and trimmed, so an empty Prenom leaves no trailing space.
            CurrentProjector = l => new RetourProduitJournalEntity
            {
                Id = l.Id,
                Produit = l.LigneEntreesSet.Produit.NomCommercial,
                PrixVente = l.PrixVente,
                Qte = -l.Qte,
                CodeBarre = l.LigneEntreesSet.CodeBarre,
                Expiration = l.LigneEntreesSet.Expiration,
                Lot = l.LigneEntreesSet.Lot,
                Origine = l.LigneEntreesSet.Entree is EntreeFournisseurSet
                    ? ((EntreeFournisseurSet)l.LigneEntreesSet.Entree).Fournisseur.Nom
                    : l.LigneEntreesSet.Entree is EntreesEchangeRecuSet
                    ? ((EntreesEchangeRecuSet)l.LigneEntreesSet.Entree).PharmaciePartenaireSet.Nom
                    : "",
                CreatedAt = l.Sortie.CreatedAt,
                CreeParAffichage = l.Sortie.CreatedByEmploye == null ? "Admin" : (l.Sortie.CreatedByEmploye.Nom + " " + l.Sortie.CreatedByEmploye.Prenom).Trim(),
            };
            // Refresh is the only secondary action, and PrimaryCommand is null, so this journal
            // offers no create, edit or delete.
            SecondaryCommands = new ICommand[] { RefreshCommand };
            RefreshPredicate = RetourPredicate;
            // The injected predicate is assigned once, here at construction, and replaces any
            // value the search already held.
            if (SearchViewModel != null)
                SearchViewModel.InjectedAndPredicate = RetourPredicate;
        }
        public static AppCommand AppCommand { get; set; } = new(
            async
                () =>
            {

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(RetourProduitsJournalView));
                });
            })
        {
            Caption = "Retours produits",
            Icon1Path = "pack://application:,,,/Ressources/Icons/RetourSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/RetourSidebar2.png",
            ToolTip = "Ouvre le journal des retours de produits"
        };

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/RetourSidebar1.png";

        public string Title => "Retours produits";
        public ICommand? PrimaryCommand => null;

        public IEnumerable<ICommand>? SecondaryCommands { get; set; }
        private async static Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(RetourProduitsJournalView));
            });
        }

        /// <summary>
        /// Returning true lets Prism reuse an existing instance of this view for every navigation
        /// request to it, instead of creating a new one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }

    public class RetoursProduitsModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The view is registered under its type name, which is the
            // nameof(RetourProduitsJournalView) key that AppCommand navigates with.
            containerRegistry.RegisterForNavigation<RetourProduitsJournalView, RetourProduitsJournalViewModel>();
        }
    }
}
