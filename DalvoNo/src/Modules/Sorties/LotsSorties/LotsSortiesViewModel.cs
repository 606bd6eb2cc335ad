/*
 * Builds a read-only journal of sale lines from every channel, shown highest id first. Its search
 * panel is fed by the fixed criteria factory. The constructor sets the order and the projection
 * into LotSortieJournalEntity, then runs the first refresh. The static AppCommand opens the view
 * by navigating TabRegion on the UI dispatcher. TaillePageMinimale reports 200 through
 * IJournalTaillePageMinimale.
 */
namespace DalvoNo.Modules.Sorties.LotsSorties;

using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Ressources.UserControls;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// Journal en lecture seule des lignes de sortie, tous canaux confondus.
/// </summary>
[SecureResource("LotsSorties")]
public class LotsSortiesViewModel : EntityViewModel<LigneSortieSet>, IViewModelHeader, IJournalTaillePageMinimale
{
    // == Propriétés ==

    /// <inheritdoc />
    public int TaillePageMinimale => 200;

    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png";

    public string Title => "Lots sorties";

    public ICommand PrimaryCommand => null;

    private IEnumerable<ICommand> _secondaryCommands;

    /// <summary>
    /// Built once, on first access.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands =>
        _secondaryCommands ??= [RefreshCommand];

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Lots sorties",
        ToolTip = "Journal en lecture seule de toutes les lignes de sortie (tous canaux)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/LotsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/LotsSidebar2.png"
    };

    public LotsSortiesViewModel(Repository<LigneSortieSet> repository, Func<Microsoft.EntityFrameworkCore.DbContext> dbFactory)
        : base(repository, l => l.Id,
            searchViewModel: new SearchViewModel<LigneSortieSet>(dbFactory, new LotsSortiesFixedCriterionDefinitionsFactory()))
    {
        // Id desc puts the highest ids first. No RefreshPredicate is set in this view.
        RefreshOrder = "Id desc";
        // Canal tests the types in order: a sortie matching none of CHIFA, Preparation or free
        // sale gets Autre. Client is null for a sortie that is not a sale or has no client;
        // otherwise it is Nom, a space, then Prenom. Employe falls back to Admin when no employee
        // is set. The Chifa flags are false for every other channel, because && stops before the
        // cast.
        CurrentProjector = l => new LotSortieJournalEntity
        {
            Id = l.Id,
            SortieId = l.SortieId,
            Date = l.Sortie.Date,
            Canal = l.Sortie is SortieVenteChifaSet ? "CHIFA"
                : l.Sortie is Preparation ? "Préparation"
                : l.Sortie is SortieVenteLibreSet ? "Vente libre" : "Autre",
            Client = l.Sortie is SortieVenteSetBase && ((SortieVenteSetBase)l.Sortie).ClientSet != null
                ? ((SortieVenteSetBase)l.Sortie).ClientSet.Nom + " " + ((SortieVenteSetBase)l.Sortie).ClientSet.Prenom : null,
            Employe = l.Sortie.EmployeSet != null ? l.Sortie.EmployeSet.Nom + " " + l.Sortie.EmployeSet.Prenom : "Admin",
            ProduitId = l.LigneEntreesSet.ProduitId,
            Produit = l.LigneEntreesSet.Produit.NomCommercial,
            CodeBarre = l.LigneEntreesSet.CodeBarre,
            Lot = l.LigneEntreesSet.Lot,
            Expiration = l.LigneEntreesSet.Expiration,
            Qte = l.Qte,
            IsVrac = l.IsVrac,
            QteUnites = l.QteUnites,
            PrixAchat = l.PrixAchat,
            PrixVente = l.PrixVente,
            TotalVente = l.TotalVente,
            Marge = l.Marge,
            IsChifa = l.Sortie is SortieVenteChifaSet,
            IsInstance = l.Sortie is SortieVenteChifaSet && ((SortieVenteChifaSet)l.Sortie).IsInstance,
            IsInstanceReglee = l.Sortie is SortieVenteChifaSet && ((SortieVenteChifaSet)l.Sortie).IsInstanceReglee,
            Majoration = l.TotalMajoration,
            NumeroOrdreOrdonnancier = l.NumeroOrdreOrdonnancier,
        };
        // The first load runs only after the order and projector are set, so it uses them.
        RefreshCommand.Execute();
    }

    // == Méthodes ==

    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(
            () => Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(LotsSortiesView)));
}
