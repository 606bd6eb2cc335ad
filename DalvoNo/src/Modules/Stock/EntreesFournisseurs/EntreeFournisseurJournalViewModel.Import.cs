using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Partie « import de facture » de l’écran « Entrées fournisseurs » : ouverture de la
/// page d’import de factures PDF ; le journal est rafraîchi après validation.
/// </summary>
public partial class EntreeFournisseurJournalViewModel
{
    /// <summary>
    /// The critical-action gate must be passed before the import page opens. If it is refused,
    /// nothing happens.
    /// </summary>
    private async void ImporterFacture()
    {
        if (!await _gate.RequireAsync("EntreeFournisseurJournal", "ImporterFacture"))
        {
            return;
        }

        ImportInvoiceActionAsync();
    }

    private void ImportInvoiceActionAsync()
    {
        var parameters = new DialogParameters();
        // The journal is refreshed only when the import dialog closes with OK.
        _dialogService.ShowDialog("EntreeFournisseurImportView", parameters, r =>
        {
            if (r.Result == ButtonResult.OK)
            {
                RefreshCommand.Execute();
            }
        }, "MessageBoxView");
    }
}
