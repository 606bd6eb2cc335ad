/*
 * Code-behind for an editor user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

public partial class FactureCmEditorView : UserControl
{
    public FactureCmEditorView()
    {
        InitializeComponent();
    }
}
