/*
 * Builds the leave (congé) screen. The base gets the repository, `Id` as key and the foreign-key
 * cache. The employee repository is kept for the handler run after a new leave is saved. An
 * employee loader supplies names sorted by `Nom`, and the view model listens to its own property
 * changes. Each row is projected with the employee's "Nom Prénom".
 */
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

            // Employees are shown as "Nom Prenom" but ordered by `Nom` alone, so two people with
            // the same surname keep no set order by first name.
            fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
                e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
            fkLoader.PropertyChanged += OnForeignKeyLoaderPropertyChanged;
            // The view model subscribes to its own `PropertyChanged`, so edits to its properties
            // reach `OnViewModelPropertyChanged`.
            PropertyChanged += OnViewModelPropertyChanged;
            // Un congé enregistré s'ajoute aux jours pris de l'employé.
            AfterValiderNouveau += OnCongeSaved;

            // Une ligne par enregistrement, le nom de l'employé joint (« Nom Prénom »).
            CurrentProjector = c => new CongeSet
            {
                Id = c.Id,
                EmployeSetId = c.EmployeSetId,
                EmployeNomComplet = System.String.Format("{0} {1}", c.EmployeSet.Nom, c.EmployeSet.Prenom),
                Type = c.Type,
                DateDebut = c.DateDebut,
                DateFin = c.DateFin,
                Motif = c.Motif
            };

            // "New" is primary and refresh secondary. Neither carries a permission pair here.
            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];
            // Opening a row calls `ConsultEntity` synchronously with the `CongeSet` row.
            DisplayEntity = new Prism.Commands.DelegateCommand<CongeSet>(ConsultEntity);
        }
    }
}
