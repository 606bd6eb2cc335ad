using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.EmploiDuTemps
{
    public partial class EmploiDuTempsViewModel
    {
        public EmploiDuTempsViewModel(Repository<JourTravailSet> repository,
                                      IForeignKeyCacheService foreignKeyCacheService)
            : base(repository, j => j.Id, foreignKeyCacheService: foreignKeyCacheService)
        {
            fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
                e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
            fkLoader.PropertyChanged += OnForeignKeyLoaderPropertyChanged;

            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];
            DisplayEntity = new Prism.Commands.DelegateCommand<JourTravailSet>(ConsultEntity);
        }
    }
}
