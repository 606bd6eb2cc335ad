using System.ComponentModel;
using System.Windows;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Principal;

/// <summary>
/// Fenêtre principale, titrée « Dalvono » (titre que GarreDex recherche) ; elle porte la région
/// <see cref="RegionNames.PrincipalRegion"/>, où s'affiche <see cref="PrincipalView"/>.
/// </summary>
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
        // Zoom de l'interface (UiScale) : la fenêtre donne la taille, son contenu est mis à l'échelle.
        UiScale.AttachDriver(this, Contenu);
    }

    /// <summary>La fermeture demande confirmation, sauf arrêt voulu (<see cref="PrincipalViewModel.BypassCloseConfirmation"/>).</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!PrincipalViewModel.BypassCloseConfirmation
            && MessageBox.Show(this, "Quitter Dalvono ?", "Fermeture", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
