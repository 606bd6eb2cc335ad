using System.Windows;
using Prism.Services.Dialogs;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Etiquettes;

/// <summary>Étiquettes de lots d'un document (entrée, gain…) : composition et envoi direct à l'imprimante.</summary>
public static class EtiquettesLots
{
    /// <summary>Ouvre l'éditeur d'étiquettes pour un document déjà chargé. <paramref name="entete"/> =
    /// fournisseur + pièce, éditable ; null pour un gain.</summary>
    public static void Ouvrir(IDialogService dialogService, IPrintPreviewService printPreviewService,
        IReadOnlyList<LigneEntreeSet> lignes, string? entete)
    {
        // A null or empty list shows a message and opens no dialog.
        if (lignes is null || lignes.Count == 0)
        {
            MessageBox.Show("Ce document ne contient aucune ligne à étiqueter.",
                "Étiquettes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var param = new DialogParameters { { "Lignes", lignes }, { "Entete", entete } };
        dialogService.ShowDialog("ImprimerEtiquettesView", param, resultat =>
        {
            if (resultat.Result != ButtonResult.OK) return;
            // The list arrives under the key that the view model publishes as LotsAImprimer; if it
            // is missing, nothing is printed.
            IEnumerable<EtiquetteLotItem>? lots = resultat.Parameters.GetValue<List<EtiquetteLotItem>>("LotsAImprimer");
            // Each lot is sent separately to the "Pharmacie" printer; the lot's own quantity
            // decides how many labels it gets.
            foreach (var lot in lots ?? Enumerable.Empty<EtiquetteLotItem>())
                printPreviewService.SendToPrinter(lot, "Pharmacie");
        }, "MessageBoxView");
    }
}
