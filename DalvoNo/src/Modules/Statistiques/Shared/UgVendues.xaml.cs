using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>Bandeau des UG vendues sur la période.</summary>
public partial class UgVenduesBandeau : UserControl
{
    public UgVenduesBandeau()
    {
        // The control defines no properties of its own and displays whatever it is bound to.
        InitializeComponent();
    }
}
