/*
 * Code-behind that only loads the control's markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Ressources.UserControls;

public partial class DisplayedEntityDialog : UserControl
{
    public DisplayedEntityDialog()
    {
        InitializeComponent();
    }
}
