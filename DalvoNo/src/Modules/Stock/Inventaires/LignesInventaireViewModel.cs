/*
 * Lists an inventory's lines as flattened journal rows and lets the user cancel an adjustment. The
 * command first asks for confirmation, with a message stating the stock effect. On OK, the
 * repository writes the reverse movement and removes the line, then the list is refreshed. Any
 * exception raised there is shown as a warning instead.
 */
using System.Windows;
using Prism.Services.Dialogs;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Stock.LigneEntrees;
using Prism.Commands;

namespace DalvoNo.Modules.Stock.Inventaires;

public class LignesInventaireViewModel : DalvoNo.Core.Base.EntityViewModel<LigneInventaireSet>
{
    private readonly LignesInventaireRepository _lignesRepository;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// The command parameter is the selected journal row.
    /// </summary>
    public DelegateCommand<LigneInventaireJournalEntity> AnnulerAjustementCommand { get; }

    public LignesInventaireViewModel(
        LignesInventaireRepository lignesRepository,
        IDialogService dialogService,
        LigneEntreesViewModel ligneEntreesViewModel,
        SearchViewModel<LigneInventaireSet> searchViewModel) : base(lignesRepository, l => l.Id, searchViewModel: searchViewModel)
    {
        _lignesRepository = lignesRepository;
        _dialogService = dialogService;
        AnnulerAjustementCommand = new DelegateCommand<LigneInventaireJournalEntity>(AnnulerAjustement);
        // Les écarts se lisent aplatis : produit, lot et dépôt de chaque ligne.
        CurrentProjector = l => new LigneInventaireJournalEntity
        {
            Id = l.Id,
            InventaireSetId = l.InventairesSetId,
            Depot = l.DepotSet.Designation,
            NomCommercial = l.LigneEntreeSet.Produit.NomCommercial,
            Prix = l.LigneEntreeSet.Net,
            Lot = l.LigneEntreeSet.Lot,
            Expiration = l.LigneEntreeSet.Expiration,
            CodeBarre = l.LigneEntreeSet.CodeBarre,
            QteAvant = l.QteAvant,
            QteApres = l.QteApres,
            QteDiff = l.QteDiff,
            TotalDiff = l.TotalDiff,
        };
    }

    private Task DemanderAnnulationAsync(LigneInventaireJournalEntity ligne)
    {
        // A null row does nothing.
        if (ligne == null) return Task.CompletedTask;
        // The reversal moves stock by the opposite of QteDiff. A QteDiff of -2 gives an impact of
        // 2, so the message says 2 is given back to the lot; a QteDiff of +3 gives -3, so it says
        // 3 is taken from the lot.
        decimal impact = -ligne.QteDiff;
        string sens = impact >= 0 ? $"rendra {impact:N2} au lot" : $"retirera {-impact:N2} du lot";

        _dialogService.ShowConfirmation(
            $"Annuler cet ajustement {sens} « {ligne.NomCommercial} » (lot {ligne.Lot}).{Environment.NewLine}{Environment.NewLine}"
            + "La ligne quitte le détail et l'écart total de l'inventaire est recalculé. "
            + "L'inventaire n'est pas rouvert : c'est le mouvement inverse qui est écrit, "
            + "et l'historique du lot garde la trace des deux.",
            "Annuler l'ajustement",
            async result =>
            {
                // Any answer other than OK leaves the line untouched.
                if (result.Result != ButtonResult.OK) return;

                await AnnulerAsync(ligne);
            });
        return Task.CompletedTask;
    }

    private async Task AnnulerAsync(LigneInventaireJournalEntity ligne)
    {
        try
        {
            await _lignesRepository.AnnulerAjustementAsync(ligne.Id);
            // Refreshing reloads the rows, so the removed line disappears from the list.
            RefreshCommand.Execute();
        }
        catch (Exception exception)
        {
            // Repository errors, such as a line with no difference or a line not found, are shown
            // with their message rather than propagated.
            _dialogService.ShowWarning(exception.Message, "Annulation impossible");
        }
    }

    /// <summary>
    /// DelegateCommand needs a void method, hence async void; the awaited call returns as soon as
    /// the dialog is shown.
    /// </summary>
    private async void AnnulerAjustement(LigneInventaireJournalEntity ligne)
    {
        await DemanderAnnulationAsync(ligne);
    }
}
