/*
 * Builds the depots screen on the generic repository. It keeps its own reference to the repository
 * and the dialog service, for the custom delete and for the check on the principal depot.
 */
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Configurations.Depots
{
    public partial class DepotsViewModel
    {
        public DepotsViewModel(Repository<DepotSet> repository, IDialogService dialogService)
            : base(repository, d => d.Id)
        {
            _depotRepository = repository;
            _dialogService = dialogService;
            // La suppression passe par le refus du dépôt principal.
            DeleteCommand = new AppCommand<IPKable<int>>(async d => await SupprimerDepotAsync(d));
            // Chaque enregistrement ou suppression rétablit « exactement un dépôt principal ».
            AfterValider += async (s, e) => await EnsureSinglePrincipalAsync(s as DepotSet);
            // After a delete no depot is passed, so `EnsureSinglePrincipalAsync` gets null. After
            // a save it gets the sender cast to `DepotSet`, which is also null when the sender is
            // not a `DepotSet`.
            AfterDelete += async (s, e) => await EnsureSinglePrincipalAsync(null);

            // "New" is the primary action and refresh the only secondary one.
            PrimaryCommand = NouveauCommand;
            SecondaryCommands = [RefreshCommand];
        }
    }
}
