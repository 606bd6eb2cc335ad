using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>
/// Bandeau « instances CHIFA en attente ».
/// </summary>
public partial class InstancesEnAttenteBandeau : UserControl
{
    public InstancesEnAttenteBandeau()
    {
        // The banner has no logic of its own; its content comes from the bound data context.
        InitializeComponent();
    }
}
