using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Clients.Notes;

public partial class ClientNotesWindow : Window
{
    // Vrai tant que l'opérateur n'a pas déplacé la fenêtre : elle se recale alors en bas à
    // droite à chaque changement de taille.
    private bool _ancree = true;

    public ClientNotesWindow(ClientNotesViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
        // The confirmation box is owned by this window so it stays above it.
        viewModel.Confirmer = message =>
            MessageBox.Show(this, message, "Notes client", MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes;

        // L'échelle d'affichage de l'application s'applique aussi à cette fenêtre.
        UiScale.AttachConsumer(this);

        // While anchored, each height change from SizeToContent moves the window so its bottom
        // edge stays put.
        SizeChanged += (_, _) =>
        {
            if (_ancree)
            {
                PlacerEnBasADroite();
            }
        };

        // Enter closes the window even while typing a note, so a note is added only with the
        // button.
        PreviewKeyDown += (_, e) =>
        {
            // Entrée ferme la fenêtre.
            if (e.Key == Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// En bas à droite de l'écran disponible, arrêté au-dessus de la barre des tâches : la fenêtre
    /// reste ouverte en fond, elle ne doit pas dépasser de l'espace de travail.
    /// </summary>
    public void PlacerEnBasADroite()
    {
        var zone = SystemParameters.WorkArea;
        var largeur = ActualWidth > 0 ? ActualWidth : Width;
        // Before the first layout ActualHeight is zero; 300 is a fallback until SizeChanged
        // re-places it.
        var hauteur = ActualHeight > 0 ? ActualHeight : 300;

        // With a 380-wide window and a work area ending at 1920, Left is 1920 − 380 − 16 = 1524.
        Left = zone.Right - largeur - 16;
        Top = zone.Bottom - hauteur - 16;
    }

    public void FocusSaisie() => SaisieNote.Focus();

    private void OnEnteteMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        // Once the operator drags the window it is no longer re-anchored on resize.
        _ancree = false;
        DragMove();
    }

    private void OnFermerClick(object sender, RoutedEventArgs e) => Close();
}
