using System.ComponentModel;
using System.Windows;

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
