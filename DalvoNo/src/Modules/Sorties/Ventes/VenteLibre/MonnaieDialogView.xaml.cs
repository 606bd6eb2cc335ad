/*
 * Puts keyboard focus on the received-amount box as soon as the change dialog has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public partial class MonnaieDialogView : UserControl
{
    public MonnaieDialogView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            MontantRecuBox.Focus();
        };
    }
}
