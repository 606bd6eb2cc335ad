/*
 * Builds the pharmacy (officine) settings screen around a single record. The repository serves
 * saving and refreshing, and the CHIFA context factory serves the import command. All three
 * actions are `AppCommand`s with no permission pair.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.Configurations.Officine
{
    public partial class OfficineViewModel
    {
        public OfficineViewModel(Repository<OfficineSet> repository, Func<ChifaOfficineContext> chifaContextFactory)
        {
            _repository = repository;
            _chifaContextFactory = chifaContextFactory;

            // Saving is the primary action, while refreshing and importing from CHIFA are
            // secondary.
            PrimaryCommand = new AppCommand(ExecuteSave) { Caption = "Enregistrer" };
            // The initial load started at the end of the constructor is not awaited, so the
            // constructor returns before the record is loaded or created.
            SecondaryCommands = new List<System.Windows.Input.ICommand>
            {
                new AppCommand(ExecuteRefresh) { Caption = "Actualiser" },
                new AppCommand(ExecuteImporterDepuisChifa)
                {
                    Caption = "Importer depuis CHIFA",
                    ToolTip = "Pré-remplit les champs à partir du paramétrage CHIFA"
                },
            };
            // L'enregistrement unique est chargé (ou créé vide) dès l'ouverture.
            _ = Initialize();
        }
    }
}
