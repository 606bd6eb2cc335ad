using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Updaters;

namespace DalvoNo.Modules.Employes.FichesPaie;

public partial class FichesPaieViewModel
{
    public FichesPaieViewModel(Repository<FichePaieSet> repository,
                               FichePaieUpdater updater,
                               IForeignKeyCacheService foreignKeyCacheService)
        : base(repository, f => f.Id, foreignKeyCacheService: foreignKeyCacheService)
    {
        _updater = updater;

        fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
            e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
        fkLoader.PropertyChanged += fkLoader_PropertyChanged;

        PrimaryCommand = NouveauCommand;
        SecondaryCommands = [RefreshCommand];
        DisplayEntity = new Prism.Commands.DelegateCommand<FichePaieSet?>(ConsultEntity);
    }
}
