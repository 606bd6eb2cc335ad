using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Financials;

/// <summary>
/// Tableau de bord des soldes fournisseurs : liste des fournisseurs dont le compte `Solde` est
/// positif.
/// </summary>
public partial class SoldesFournisseursView : UserControl
{
    /// <summary>
    /// The view carries no logic of its own; the bindings and commands live in
    /// SoldesFournisseursViewModel.
    /// </summary>
    public SoldesFournisseursView()
    {
        InitializeComponent();
    }
}
