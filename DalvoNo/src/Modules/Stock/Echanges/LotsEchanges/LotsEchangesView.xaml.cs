using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Echanges.LotsEchanges;

/// <summary>Vue de l'onglet « Détails » des échanges ; son DataContext vient du modèle de données d'EchangesView.</summary>
public partial class LotsEchangesView : UserControl
{
    public LotsEchangesView()
    {
        InitializeComponent();
    }
}
