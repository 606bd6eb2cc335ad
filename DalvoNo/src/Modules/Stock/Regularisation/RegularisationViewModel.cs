/*
 * Master-detail editing of a regularisation entry on top of the shared entry base and its lines
 * view model. It adds one command that opens a vignette import dialog for the current entry and,
 * only when that dialog closes with OK, reloads the lines and recalculates the entry's totals.
 */
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Regularisation;

public class RegularisationViewModel : EntreeMasterDetailViewModel<EntreeRegularisationSet>
{
    private readonly IDialogService _dialogService;

    public AppCommand ImporterVignettesCommand
    {
        // A new command is built on each read; Entity is read only when it runs, so it must be set
        // by then.
        get => new AppCommand(() =>
        {
            // The price flag is computed from the current entry before the dialog opens.
            DialogParameters vignettesParameters = new()
                {
                    { "EntreeId", Entity.Id },
                    { "PrixHtSuitPrixVente", LigneEntreesViewModel.PrixHtSuitPrixVente(Entity) }
                };
            _dialogService.ShowDialog(
                "ImportVignettesView",
                vignettesParameters,
                async r =>
                {
                    if (ButtonResult.OK.Equals(r.Result))
                    {
                        // The lines are reloaded first, then the totals are raised on the entry.
                        LigneEntreesViewModel.RefreshCommand.Execute();
                        await LigneEntreesViewModel.RaiseUpdateTotalsOnEntity(Entity);
                    }
                },
                "MessageBoxView");
        });
    }

    public RegularisationViewModel(
        Repository<EntreeRegularisationSet> repository,
        LigneEntreesViewModel ligneEntreesViewModel,
        IDialogService dialogService)
        : base(repository, ligneEntreesViewModel)
        => _dialogService = dialogService;
}
