using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Conges
{
    public partial class CongesViewModel
    {
        public CongesViewModel(Repository<CongeSet> repository,
                               Repository<EmployeSet> employeRepository,
                               IForeignKeyCacheService foreignKeyCacheService)
            : base(repository, c => c.Id, foreignKeyCacheService: foreignKeyCacheService)
        {
            _employeRepository = employeRepository;

            fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
                e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
            fkLoader.PropertyChanged += OnForeignKeyLoaderPropertyChanged;
            PropertyChanged += OnViewModelPropertyChanged;
            // Un congé enregistré s'ajoute aux jours pris de l'employé.
            AfterValiderNouveau += OnCongeSaved;

            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];
            DisplayEntity = new Prism.Commands.DelegateCommand<CongeSet>(ConsultEntity);
        }
    }
}
