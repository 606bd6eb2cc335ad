using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Ressources.UserControls;
using System.Collections.ObjectModel;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    public partial class OperationsCaisseViewModel
    {
        public OperationsCaisseViewModel(Repository<OperationCaisseSet> repository,
                                         Repository<ClientSet> clientRepository,
                                         Func<AppDbContext> dbFactory,
                                         SearchViewModel<OperationCaisseSet> searchViewModel = null,
                                         AnnulationOperationCaisseService? annulation = null,
                                         ICriticalActionGate? criticalActionGate = null)
            : base(repository, o => o.Id, searchViewModel: searchViewModel)
        {
            _clientRepository = clientRepository;
            _dbFactory = dbFactory;
            _searchVm = searchViewModel;
            _annulation = annulation;
            _gate = criticalActionGate;

            JournalTotaux = new ObservableCollection<JournalTotal>();
            TypesOperationCaisse = Enum.GetValues<TypeOperationCaisse>();
            ChoixSaisie = new ObservableCollection<ChoixSaisieCaisse>();
            OperationsAnnulables = new ObservableCollection<OperationAnnulable>();

            // EstAnnulable lit les annulations de chaque ligne : la liste les charge.
            Includs = new[] { nameof(OperationCaisseSet.Annulations) };
            BeforeValiderNouveau += BeforeValiderNouveauHandler;
            AfterValider += AfterValiderHandler;
            // Les totaux suivent la liste filtrée.
            if (_searchVm != null)
                _searchVm.LinqPredicateGenerated += (_, _) => _ = RafraichirTotauxAsync();

            InitialiserAnnulation();
        }
    }
}
