using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Onglet d'importation CHIFA ; le contenu est porté par Content1.
/// </summary>
public partial class ChifaImportationView : TabItem
{
    public ChifaImportationView()
    {
        // The markup holds only an empty Content1 inside the tab.
        InitializeComponent();
    }
}
