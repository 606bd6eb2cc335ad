using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;
using FluentValidation.Results;

namespace DalvoNo.Modules.Configurations.Depots
{
    [SecureResource("Depots")]
    public partial class DepotsViewModel : EntityViewModel<DepotSet>, IViewModelHeader, Prism.Regions.INavigationAware
    {
        private readonly Repository<DepotSet> _depotRepository;
        private readonly IDialogService _dialogService;

        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Dépôts",
            Icon1Path = "pack://application:,,,/Ressources/Icons/DepotsSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/DepotsSidebar2.png",
            ToolTip = "Gère les dépôts de stockage et désigne le dépôt principal"
        };

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png";
        public string Title => "Dépôts";

        public ICommand PrimaryCommand { get; private set; } = null!;
        public IEnumerable<ICommand> SecondaryCommands { get; private set; } = null!;

        /// <summary>
        /// Refuse la suppression du dépôt principal, dans lequel les ventes
        /// puisent leur stock.
        /// </summary>
        private async Task SupprimerDepotAsync(IPKable<int> cible)
        {
            // The principal flag is checked on the instance passed in, before any deletion reaches
            // the base class.
            if (cible is DepotSet dep && dep.IsPrincipale)
            {
                _dialogService.ShowWarning(
                    $"« {dep.Designation} » est le dépôt principal : les ventes y puisent leur stock. " +
                    "Désignez d'abord un autre dépôt comme principal, puis supprimez celui-ci.");
                return;
            }
            // Only non-principal depots reach the base deletion.
            await base.DeleteActionAsync(cible);
        }

        /// <summary>
        /// Invariant « exactement un dépôt principal », appliqué après
        /// chaque enregistrement ou suppression de la liste :
        /// <list type="bullet">
        /// <item>un dépôt vient d'être marqué principal → tous les autres sont dépromus ;</item>
        /// <item>aucun dépôt n'est principal → le dépôt tout juste enregistré, à défaut le premier de la liste, est promu ;</item>
        /// <item>plusieurs dépôts sont principaux → seul le plus ancien (plus petit <c>Id</c>) le reste.</item>
        /// </list>
        /// Le cache <see cref="DepotsCache"/> est ensuite rafraîchi, puis la liste
        /// est rechargée.
        /// </summary>
        private async Task EnsureSinglePrincipalAsync(DepotSet? justSaved)
        {
            var depots = (await _depotRepository.GetAllAsync()).ToList();
            // With every depot deleted the cache still gets the empty list, which keeps its last
            // value, and no promotion is possible.
            if (depots.Count == 0)
            {
                DepotsCache.Set(depots);
                return;
            }

            var principals = depots.Where(d => d.IsPrincipale).ToList();

            // A depot just saved as principal wins, and every other principal is demoted,
            // including older ones.
            if (justSaved is not null && justSaved.IsPrincipale)
            {
                foreach (var other in principals.Where(d => d.Id != justSaved.Id))
                {
                    other.IsPrincipale = false;
                    await _depotRepository.UpdateAsync(other);
                }
            }
            else if (principals.Count == 0)
            {
                // Promotion prefers the freshly saved depot. The instance is taken from the
                // reloaded list so that the tracked row is the one updated.
                var promu = justSaved is not null
                    ? depots.FirstOrDefault(d => d.Id == justSaved.Id)
                    : null;
                // Otherwise the lowest Id wins. For example, with depots 3, 5 and 9 and none
                // principal, depot 3 is promoted.
                promu ??= depots.OrderBy(d => d.Id).First();
                promu.IsPrincipale = true;
                await _depotRepository.UpdateAsync(promu);
                // Mirrors the flag on the caller's instance so that it matches the stored row.
                if (justSaved is not null && promu.Id == justSaved.Id)
                    justSaved.IsPrincipale = true;
                _dialogService.ShowWarning(
                    $"Au moins un dépôt doit être principal. " +
                    $"« {promu.Designation} » a été défini comme dépôt principal.");
            }
            else if (principals.Count > 1)
            {
                // Keeps the smallest Id. For example, with principals 2, 4 and 7, depots 4 and 7
                // are demoted.
                foreach (var surplus in principals.OrderBy(d => d.Id).Skip(1))
                {
                    surplus.IsPrincipale = false;
                    await _depotRepository.UpdateAsync(surplus);
                }
            }

            // Reloads after the updates so the cache sees the final flags, not the pre-update
            // list.
            DepotsCache.Set(await _depotRepository.GetAllAsync());
            RefreshCommand.Execute();
        }

        private static async Task AppCommandAction()
        {
            // Navigation touches the UI region, so it is marshalled onto the dispatcher thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "DepotsView");
            });
        }

        // La liste se charge à chaque ouverture de l'écran.
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
        public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();
    }
}
