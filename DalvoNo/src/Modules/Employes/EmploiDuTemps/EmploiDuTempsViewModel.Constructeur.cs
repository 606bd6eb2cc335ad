/*
 * Builds the work-schedule screen. It shows one row per `JourTravailSet`, with its day, the start
 * and end of two shifts, and the employee's name joined as "Nom Prénom". It also sets up an
 * employee loader from the foreign-key cache. It needs no service beyond the repository and the
 * cache.
 */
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
            // The employee loader matches the other HR screens: "Nom Prenom" as label, ordered by
            // `Nom`.
            fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
                e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
            // Loader changes are passed to `OnForeignKeyLoaderPropertyChanged`.
            fkLoader.PropertyChanged += OnForeignKeyLoaderPropertyChanged;

            // Une ligne par enregistrement, le nom de l'employé joint (« Nom Prénom »).
            CurrentProjector = j => new JourTravailSet
            {
                Id = j.Id,
                EmployeSetId = j.EmployeSetId,
                EmployeNomComplet = System.String.Format("{0} {1}", j.EmployeSet.Nom, j.EmployeSet.Prenom),
                Jour = j.Jour,
                Shift1Debut = j.Shift1Debut,
                Shift1Fin = j.Shift1Fin,
                Shift2Debut = j.Shift2Debut,
                Shift2Fin = j.Shift2Fin
            };

            // "New" is primary and refresh is the only secondary command.
            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];
            // Opening a row passes the projected `JourTravailSet` to `ConsultEntity`.
            DisplayEntity = new Prism.Commands.DelegateCommand<JourTravailSet>(ConsultEntity);
        }
    }
}
