using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Assortiment;

/// <summary>
/// Analyse ABC/Pareto et matrice rotation × marge des produits (onglet métier dédié).
/// </summary>
public partial class AssortimentView : TabItem
{
    /// <summary>
    /// Only loads the XAML; all behaviour goes through bindings.
    /// </summary>
    public AssortimentView()
    {
        InitializeComponent();
    }
}
