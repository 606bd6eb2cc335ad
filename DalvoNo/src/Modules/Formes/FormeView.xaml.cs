/*
 * Tab item whose constructor only loads its markup-defined layout via InitializeComponent.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Formes;

public partial class FormeView : TabItem
{
    public FormeView()
    {
        InitializeComponent();
    }
}
