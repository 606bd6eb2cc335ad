using System.Windows;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Fenêtre de la vente CHIFA intégrée, accueillie dans le panneau facture de CHIFA Officine
/// (<see cref="GarreDex.Core.ChifaContext.StartGarreDex"/>).
/// </summary>
public partial class ChifaIntegreView : Window
{
    public ChifaIntegreView() => InitializeComponent();
}
