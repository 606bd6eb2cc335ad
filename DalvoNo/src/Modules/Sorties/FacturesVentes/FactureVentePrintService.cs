using System.Windows;

namespace DalvoNo.Modules.Sorties.FacturesVentes;

/// <summary>
/// Service d'impression des factures de vente privées.
/// Instancie une <see cref="FactureVentePrintWindow"/>, assigne le DataContext
/// et ouvre la fenêtre en modale.
/// </summary>
public class FactureVentePrintService : IFactureVentePrintService
{
    public void Show(FactureVentePrintData data)
    {
        // Invoke blocks the caller until the modal window is closed.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new FactureVentePrintWindow
            {
                DataContext = data
            };
            window.ShowDialog();
        });
    }
}
