/*
 * Header view model for the parapharmacy section: it exposes a fixed title and icon, no primary or
 * secondary commands, and a collection of three child view models passed to its constructor. A
 * static sidebar command navigates the shell's "TabRegion" region to "PrincipleParapharmacieView"
 * through the dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DalvoNo.Modules.Principal;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Produits.Parapharmacie.Attributes;
using DalvoNo.Modules.Produits.Parapharmacie.Categories;
using DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies;

namespace DalvoNo.Modules.Produits.Parapharmacie;

[SecureResource("PrincipleParapharmacie")]
public class PrincipleParapharmacieViewModel : IViewModelHeader
{
    #region Icon Menu
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParapharmacieSidebar1.png";
    #endregion

    #region Title
    public string Title => "Parapharmacies";
    #endregion

    #region Commands
    public ICommand? PrimaryCommand => null;
    public IEnumerable<ICommand>? SecondaryCommands => null;
    #endregion

    #region ViewModels
    public ObservableCollection<object> ViewModels { get; } = [];
    #endregion

    #region Constructor
    public PrincipleParapharmacieViewModel(
        ParapharmacieViewModel parapharmacieVM,
        CategoryViewModel categoryVM,
        AttributeViewModel attributeVM)
    {
        // Insertion order fixes the order of ViewModels: parapharmacy, then categories, then
        // attributes.
        ViewModels.Add(parapharmacieVM);
        ViewModels.Add(categoryVM);
        ViewModels.Add(attributeVM);
    }
    #endregion

    #region Sidebar
    private static async Task AppCommandAction()
    {
        // InvokeAsync moves the navigation request onto the dispatcher's thread, even when the
        // command's action runs on another thread.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "PrincipleParapharmacieView");
        });
    }

    /// <summary>
    /// Static, so one instance is shared across the application; its action only requests
    /// navigation.
    /// </summary>
    public static AppCommand AppCommand { get; set; }
        = new(async () => { await AppCommandAction(); })
        {
            Caption = "Parapharmacie",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ParapharmacieSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ParapharmacieSidebar2.png",
            ToolTip = "Ouvre la gestion des produits, catégories et attributs de parapharmacie"
        };
    #endregion
}
