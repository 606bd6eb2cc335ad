using System.Windows;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA.Historique;

/// <summary>
/// Historique de consommation des patients CHIFA par produit.
/// </summary>
public partial class ChifaHistoriqueConsommationView : Window
{
    public ChifaHistoriqueConsommationView()
    {
        InitializeComponent();
        // Attached after InitializeComponent so the scale applies to the loaded visual tree.
        DalvoNo.Modules.Core.Behaviors.UiScale.AttachConsumer(this);
    }
}
