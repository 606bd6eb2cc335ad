/*
 * Edits the entry (EntreeInventaireSet) that belongs to one inventory, reusing the generic entity
 * detail view model together with a lines view model. Setting InventairesSet loads that
 * inventory's existing entry or starts a new one, and narrows the line search to that inventory.
 * Before a new entry is validated, a handler fills in its inventory id. Importing vignettes opens
 * a dialog; on OK, it refreshes the lines and recomputes the entry's totals.
 */
using System.Linq.Expressions;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Inventaires.EntreesInventaire;

public class EntreesInventairesViewModel : Core.EntityDetailViewModel<EntreeInventaireSet>
{
    private InventairesSet? inventairesSet;
    private readonly IDialogService _dialogService;

    public InventairesSet? InventairesSet
    {
        get => inventairesSet;
        set 
        {
            this.inventairesSet = value;
            
            // Before a new entry is validated, this fills in its InventairesSetId if it is still
            // unset.
            this.BeforeValiderNouveau += this.BeforeValiderNouvelleEntreeInventaireSetHandler;
            // value! assumes an inventory is given. The first entry found for it becomes Entity;
            // with none, NouveauCommand starts a fresh entry.
            var entreeinventaire = this._repository.GetFirstOrDefault(e => e.InventairesSetId == value!.Id);
            if (entreeinventaire is not null)
                Entity = entreeinventaire;
            else
                NouveauCommand.Execute();

            // The line search, where the lines view model has one, is limited to entries of this
            // inventory; the cast requires Entree to be an EntreeInventaireSet. The lines list itself
            // follows the entry through RefreshPredicate.
            this.LigneEntreesViewModel.SearchViewModel?.InjectedAndPredicate =
                l => ((EntreeInventaireSet)l.Entree).InventairesSetId == value!.Id;
        }
    }

    public AppCommand PrimaryCommand { get; }

    public EntreesInventairesViewModel(Repository<EntreeInventaireSet> repository, LigneEntreesViewModel ligneEntreesViewModel, IDialogService dialogService) : base(repository, ligneEntreesViewModel)
    {
        _dialogService = dialogService;
        // Starts a new entry, so Entity is never empty before an inventory is assigned.
        NouveauCommand.Execute();

        // The validate command is relabelled and exposed as PrimaryCommand for the view's main
        // button.
        ValiderCommand.Caption = "Ouvrir l'entrée";
        PrimaryCommand = ValiderCommand;
    }

    /// <summary>
    /// A new command instance is built on each read of this property.
    /// </summary>
    public AppCommand ImporterVignettesCommand => new(() =>
    {
        var param = new DialogParameters
        {
            { "EntreeId", Entity.Id },
            { "PrixHtSuitPrixVente", LigneEntreesViewModel.PrixHtSuitPrixVente(Entity) }
        };

        // The callback only acts on OK. It refreshes the lines before awaiting the totals update
        // on the current entry. The dialog is hosted in the MessageBoxView window.
        _dialogService.ShowDialog("ImportVignettesView", param, async r =>
        {
            if (r.Result == ButtonResult.OK)
            {
                LigneEntreesViewModel.RefreshCommand.Execute();
                await LigneEntreesViewModel.RaiseUpdateTotalsOnEntity(Entity);
            }
        }, "MessageBoxView");
    });

    private void BeforeValiderNouvelleEntreeInventaireSetHandler(object? sender, EventArgs e)
    {
        // Only an unset id (null or 0) is filled. With no inventory assigned it stays 0.
        if (Entity.InventairesSetId is null or 0)
            Entity.InventairesSetId = InventairesSet?.Id ?? 0;
    }
}
