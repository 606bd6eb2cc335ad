/*
 * Loads lot margin lines for the Du–Au range and narrows them to a single entry when navigation
 * supplied an Id. It exposes the lines, their summed MargeReelleLot and their anomaly count to the
 * view. Navigation sets the filter and the dates and then runs LoadAsync, and RefreshCommand
 * reruns it with the current dates.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Produits.Marges;

namespace DalvoNo.Modules.Statistiques.MargesEntrees.Details;

/// <summary>
/// Détail des marges lot par lot, pour une entrée (paramètre de navigation « Id ») ou pour toute
/// la période (« Du » / « Au », par défaut les douze derniers mois).
/// </summary>
[SecureResource(nameof(DalvoNo.Modules.Statistiques.StatistiquesResourceNames.StatistiquesMargesEntrees))]
public class DetailsMargesViewModel : BindableBase, INavigationAware
{
    private readonly MargesEntreesRepository _repository;
    private int? _entreeId;

    public DetailsMargesViewModel(MargesEntreesRepository repository)
    {
        _repository = repository;
        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
    }

    public DelegateCommand RefreshCommand { get; }

    /// <summary>
    /// The default start is twelve months back plus one day, so with Au set to today the range
    /// covers exactly twelve months, both ends included.
    /// </summary>
    private DateTime _du = DateTime.Today.AddMonths(-12).AddDays(1);
    public DateTime Du { get => _du; set => SetProperty(ref _du, value); }

    private DateTime _au = DateTime.Today;
    public DateTime Au { get => _au; set => SetProperty(ref _au, value); }

    private List<LigneMargeEntree> _lignes = new();
    public List<LigneMargeEntree> Lignes { get => _lignes; private set => SetProperty(ref _lignes, value); }

    private decimal _margeTotale;
    public decimal MargeTotale { get => _margeTotale; private set => SetProperty(ref _margeTotale, value); }

    private int _nbAnomalies;
    public int NbAnomalies { get => _nbAnomalies; private set => SetProperty(ref _nbAnomalies, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    private string? _erreur;
    public string? Erreur { get => _erreur; private set => SetProperty(ref _erreur, value); }

    public async Task LoadAsync()
    {
        IsLoading = true;
        Erreur = null;
        try
        {
            // The repository always loads the whole date range and the entry filter is applied in
            // memory afterwards, so an entry dated outside Du–Au yields no lines.
            var lignes = await _repository.ChargerAsync(Du, Au);
            if (_entreeId is int id)
                lignes = lignes.Where(l => l.EntreeId == id).ToList();
            Lignes = lignes;
            MargeTotale = lignes.Sum(l => l.MargeReelleLot);
            NbAnomalies = lignes.Count(l => l.EstAnomalie);
        }
        catch (Exception ex)
        {
            // A failure is shown through Erreur instead of propagating, and the previous Lignes
            // and totals stay in place.
            Erreur = "Chargement impossible : " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        var p = navigationContext.Parameters;
        // Clearing _entreeId when Id is absent matters because IsNavigationTarget always returns
        // true, so the same instance is reused and would otherwise keep the previous entry filter.
        // Du and Au keep their last values when they are not passed.
        _entreeId = p.ContainsKey("Id") ? Convert.ToInt32(p["Id"]) : null;
        if (p.ContainsKey("Du")) Du = (DateTime)p["Du"];
        if (p.ContainsKey("Au")) Au = (DateTime)p["Au"];
        await LoadAsync();
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
