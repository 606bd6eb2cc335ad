/*
 * Opens the label preview as a modal dialog on the UI thread; Dispatcher.Invoke blocks the caller
 * until the window closes.
 */
using System.Windows;

namespace DalvoNo.Modules.Core.Printing
{
    public class PreparationLabelService : IPreparationLabelService
    {
        public void Show(PreparationLabelData data)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new PreparationLabelWindow { DataContext = data };
                window.ShowDialog();
            });
        }
    }
}
