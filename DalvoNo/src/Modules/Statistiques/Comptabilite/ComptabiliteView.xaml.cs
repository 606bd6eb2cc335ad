namespace DalvoNo.Modules.Statistiques.Comptabilite;

/// <summary>
/// Onglet COMPTABILITÉ des Statistiques.
/// </summary>
public partial class ComptabiliteView : System.Windows.Controls.TabItem
{
    /// <summary>
    /// Tab content comes entirely from XAML.
    /// </summary>
    public ComptabiliteView()
    {
        InitializeComponent();
    }
}
