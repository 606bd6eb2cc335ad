/*
 * Hosts RapprochementCommandeViewModel: the window reads the report when it loads, and its button
 * handlers ask for confirmation before changing data, then hand the work to the view model. The
 * view model reports any error through its Message property.
 */
using System.Windows;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;

/// <summary>
/// Rapprochement d'une commande fournisseur : commandé/livré/facturé ligne à ligne.
/// </summary>
public partial class RapprochementCommandeWindow : Window
{
    private readonly RapprochementCommandeViewModel _viewModel;

    public RapprochementCommandeWindow(RapprochementCommandeViewModel viewModel)
    {
        InitializeComponent();

        // The view model serves both as the binding source and as the target of every handler.
        DataContext = _viewModel = viewModel;
        UiScale.AttachConsumer(this);

        // The report is first read once the window has loaded; after that, each action reloads it
        // itself.
        Loaded += async (_, _) => await _viewModel.ChargerAsync();
    }

    private async void SurLier(object sender, RoutedEventArgs e)
    {
        await _viewModel.LierAsync();
    }

    private async void SurDelier(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the reception row it belongs to; any other context
        // is ignored.
        if ((sender as System.Windows.FrameworkElement)?.DataContext
            is not EntreeRapprochable entree) return;

        // The dialog defaults to No, and any answer other than Yes leaves the link in place.
        if (MessageBox.Show(
                this,
                "Retirer cette réception de la commande ? La réception elle-même n'est pas modifiée.",
                "Réceptions et écarts", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        await _viewModel.DelierAsync(entree);
    }

    private async void SurReporterBonus(object sender, RoutedEventArgs e)
    {
        // This dialog also defaults to No; only an explicit Yes runs the transfer, and its outcome
        // then appears in the view model's Message.
        if (MessageBox.Show(
                this,
                "Appliquer aux lignes reçues les UG et remises négociées à la commande ?"
                + "\n\nSeules les lignes sans UG ni remise sont modifiées ; "
                + "le prix de revient et la marge sont recalculés.",
                "Réceptions et écarts", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        await _viewModel.ReporterBonusAsync();
    }

    private void SurFermer(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
