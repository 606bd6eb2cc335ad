/*
 * Declares exact-match search criteria on Nom and Description for AttributSet. It also defines a
 * view model that lists attribute definitions. Loading fetches them all from the repository, drops
 * the deleted ones and sorts the rest by Label. It then refills the observable collection on the
 * UI thread. The constructor starts that load, and the refresh command runs the same load again.
 */
using Microsoft.Win32;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Produits.Parapharmacie.Attributes;

class AttributeSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<AttributSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new("Nom")          { InitialOperator = SearchOperator.Equals },
        new("Description")  { InitialOperator = SearchOperator.Equals }
    ];
}

public class AttributeViewModel : BindableBase, IViewModelHeader
{
    private readonly Repository<AttributDefinition> _repo;

    public EntityViewModelState EntityViewModelState => default;

    public ObservableCollection<AttributDefinition> Attributs { get; } = new();

    public string Title => "Attributs";
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/AttributsSidebar1.png";

    public ICommand PrimaryCommand { get; set; }
    public IEnumerable<ICommand> SecondaryCommands { get; set; }
    public AppCommand RefreshCommand { get; }

    public AttributeViewModel(Repository<AttributDefinition> repo)
    {
        _repo = repo;

        RefreshCommand = new AppCommand(async () => await LoadAsync())
        {
            Caption = "Actualiser",
            Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
            ToolTip = "Recharge la liste des attributs de taxonomie depuis le serveur"
        };

        SecondaryCommands = [RefreshCommand];

        // The load is not awaited, so the constructor returns before Attributs is filled.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        var items = await _repo.GetAllAsync(null);

        // Dispatcher.Invoke is needed because the code after the await may run off the UI thread,
        // and a bound ObservableCollection must be changed on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Clearing and refilling keeps the same collection instance, so bindings to Attributs
            // stay attached across refreshes.
            Attributs.Clear();
            foreach (var a in items.Where(x => !x.IsDeleted).OrderBy(x => x.Label))
                Attributs.Add(a);
        });
    }
}
