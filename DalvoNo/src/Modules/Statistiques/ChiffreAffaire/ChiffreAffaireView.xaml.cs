/*
 * Code-behind for the turnover tab; it only initialises its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.ChiffreAffaire;

public partial class ChiffreAffaireView : TabItem
{
    public ChiffreAffaireView()
    {
        InitializeComponent();
    }
}
