using Microsoft.Win32;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Produits.Parapharmacie.Categories;

class CategorieSetDto : IPKable
{
    public int Id { get; set; }
    public string Nom { get; set; }
    public string Description { get; set; }
    public string Attributs { get; set; }
}

/// <summary>
/// Read-only list of taxonomy categories, with a refresh command as the only secondary action.
/// </summary>
public class CategoryViewModel : BindableBase, IViewModelHeader
{
    private readonly Repository<Categorie> _repo;

    public EntityViewModelState EntityViewModelState => default;

    public ObservableCollection<CategorieRow> Categories { get; } = new();

    public string Title => "Catégories";
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/CategoriesSidebar1.png";

    public ICommand PrimaryCommand { get; set; }
    public IEnumerable<ICommand> SecondaryCommands { get; set; }
    public AppCommand RefreshCommand { get; }

    public CategoryViewModel(Repository<Categorie> repo)
    {
        _repo = repo;

        RefreshCommand = new AppCommand(async () => await LoadAsync())
        {
            Caption = "Actualiser",
            Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
            ToolTip = "Recharge la liste des catégories de taxonomie depuis le serveur"
        };

        SecondaryCommands = [RefreshCommand];

        // The load is started without awaiting it, so the constructor returns before the list is
        // filled; a failed load is reported to the user.
        _ = LoadAsync().ContinueWith(t => { Application.Current.Dispatcher.Invoke(() =>
                MessageBox.Show(t.Exception?.GetBaseException().Message, Title, MessageBoxButton.OK, MessageBoxImage.Error)); },
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task LoadAsync() => Afficher(await LireAsync());

    /// <summary>The rows the tab lists (no WPF type is touched here).</summary>
    public async Task<List<CategorieRow>> LireAsync()
    {
        // Only non-deleted categories are fetched, the first 500 rows (page 0), with each category's
        // attribute links and their definitions loaded in the same query so the join below needs
        // no further round trips.
        var all = await _repo.GetOffsetPaginatedResultsAsync(
            c => !c.IsDeleted,
            "OrdreCategorieNom",
            500,
            0,
            "CategorieAttributs", "CategorieAttributs.AttributDefinition");

        // The server order is applied again here, with the name breaking ties between equal
        // OrdreCategorieNom values.
        var rows = all.OrderBy(c => c.OrdreCategorieNom).ThenBy(c => c.Nom)
            .Select(c => new CategorieRow
            {
                Nom = c.Nom,
                Description = c.Description,
                Attributs = string.Join(", ", c.CategorieAttributs
               .Where(ca => !ca.IsDeleted && ca.AttributDefinition != null)
               .OrderBy(ca => ca.OrdreDansNom)
               .Select(ca => ca.AttributDefinition.Label))
            })
            .ToList();
        return rows;
    }

    private void Afficher(List<CategorieRow> rows)
    {
        // The collection is bound to the view, so it is replaced on the UI thread after the await.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Categories.Clear();
            foreach (var c in rows) Categories.Add(c);
        });

    }
}

public class CategorieRow
{
    public string Nom { get; set; }
    public string Description { get; set; }
    public string Attributs { get; set; }
}
