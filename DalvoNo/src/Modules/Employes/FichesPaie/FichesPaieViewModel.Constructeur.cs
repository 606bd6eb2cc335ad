/*
 * Builds the payslip screen. The base gets the repository, `Id` as key and the foreign-key cache.
 * The `FichePaieUpdater` is kept for the class's other members. An employee loader lists employees
 * as "Nom Prénom" sorted by `Nom`. The projection copies each stored pay figure (base salary,
 * overtime, bonuses, deductions, gross and net) into the row as is, without recomputing any of
 * them.
 */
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
        // The updater comes from the container and is only stored here.
        _updater = updater;

        fkLoader = ForeignKeyLoaderFactory.CreateFromSource<EmployeSet>(foreignKeyCacheService,
            e => e.Nom + " " + e.Prenom, q => q.OrderBy(e => e.Nom));
        // Loader changes go to `fkLoader_PropertyChanged`.
        fkLoader.PropertyChanged += fkLoader_PropertyChanged;

        // Une ligne par enregistrement, le nom de l'employé joint (« Nom Prénom »).
        CurrentProjector = f => new FichePaieSet
        {
            Id = f.Id,
            EmployeSetId = f.EmployeSetId,
            EmployeNomComplet = string.Format("{0} {1}", f.EmployeSet.Nom, f.EmployeSet.Prenom),
            Mois = f.Mois,
            Annee = f.Annee,
            SalaireDeBase = f.SalaireDeBase,
            NbrHeuresSup50 = f.NbrHeuresSup50,
            NbrHeuresSup75 = f.NbrHeuresSup75,
            HeuresSup = f.HeuresSup,
            PrimeRisque = f.PrimeRisque,
            PrimeCaisse = f.PrimeCaisse,
            RetenueAbsence = f.RetenueAbsence,
            SalaireBrut = f.SalaireBrut,
            RetenueSS = f.RetenueSS,
            Irg = f.Irg,
            PrimePanier = f.PrimePanier,
            PrimeTransport = f.PrimeTransport,
            Avance = f.Avance,
            SalaireNet = f.SalaireNet
        };

        // "New" is primary and refresh is the only secondary command.
        PrimaryCommand = NouveauCommand;
        SecondaryCommands = [RefreshCommand];
        // The command's parameter type is nullable, so a null row reaches `ConsultEntity` as null.
        DisplayEntity = new Prism.Commands.DelegateCommand<FichePaieSet?>(ConsultEntity);
    }
}
