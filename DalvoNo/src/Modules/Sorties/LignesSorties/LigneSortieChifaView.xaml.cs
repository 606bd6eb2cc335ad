using System;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.LignesSorties;

public partial class LigneSortieChifaView : UserControl
{
    public LigneSortieChifaView()
    {
        InitializeComponent();
    }

    private void DureeFixee_Checked(object sender, RoutedEventArgs e)
    {
        // Bascule en mode forcé : focus sur le TextBox durée pour saisie immédiate.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            FixedDureeTextBox.Focus();
            FixedDureeTextBox.SelectAll();
        }));
    }
}
