/*
 * Tab item whose constructor only loads its markup-defined layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fabricants;

public partial class FabricantView : TabItem
{
    public FabricantView
    (
    )
    {
        InitializeComponent();
    }

}
