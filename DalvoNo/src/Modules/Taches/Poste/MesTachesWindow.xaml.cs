using System.Windows;
using System.Windows.Input;
using DalvoNo.Modules.Core.Behaviors;
using DalvoNo.Setup;

namespace DalvoNo.Modules.Taches.Poste;

/// <summary>
/// La fenêtre « Mes tâches » façon post-it : petite, sans barre de titre, toujours
/// visible, ancrée en haut à droite de la zone de travail, et déplaçable d'un
/// glissement sur son entête. Le déplacement est gardé en mémoire, pour qu'elle
/// revienne à l'emplacement auquel elle a été posée.
/// </summary>
public partial class MesTachesWindow : Window
{
    /// <summary>Marge laissée sous l'en-tête de l'application.</summary>
    private const double MargeHaut = 72;
    /// <summary>Marge gardée du bord droit et du bas de la zone de travail.</summary>
    private const double MargeBord = 16;

    /// <summary>Position relevée dans les réglages, s'il y en a eu une.</summary>
    private (double X, double Y)? _positionMemorisee;
    /// <summary>
    /// Cleared by the first drag on the header; after that, size changes no longer re-anchor the
    /// window, so it stays where it was dropped.
    /// </summary>
    private bool _ancree = true;

    public MesTachesWindow(MesTachesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Fenetre = this;
        // Demande de confirmation, « Non » par défaut.
        viewModel.Confirmer = message =>
            MessageBox.Show(this, message, "Mes tâches", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        UiScale.AttachConsumer(this);
        // The height is capped before the first layout, so a long list cannot push the window
        // below the work area on its first showing.
        BornerHauteur();
        LirePositionMemorisee();

        // Recadrée quand la fenêtre change de taille, tant qu'elle reste ancrée.
        SizeChanged += (_, _) =>
        {
            if (_ancree) PlacerEnHautADroite();
        };
        // Entrée referme la fenêtre, sauf à l'intérieur d'une saisie.
        PreviewKeyDown += (_, e) =>
        {
            // Enter typed inside a comment box stays with the box; anywhere else it closes the
            // window.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    /// <summary>Empêche le post-it de déborder sous la zone de travail.</summary>
    private void BornerHauteur()
    {
        var zone = SystemParameters.WorkArea;
        // The 320 floor keeps the list usable on a short screen. For example, a 600-high work area
        // gives 600 − 72 − 16 = 512.
        MaxHeight = Math.Max(320, zone.Height - MargeHaut - MargeBord);
    }

    private void LirePositionMemorisee()
    {
        try
        {
            var reglages = SettingsService.Load();
            if (reglages.MesTachesLeft is { } x && reglages.MesTachesTop is { } y)
                _positionMemorisee = (x, y);
        }
        catch
        {
            // Unreadable settings only lose the remembered spot, and the window falls back to the
            // top-right anchor.
            _positionMemorisee = null;
        }
    }

    /// <summary>
    /// Ancre la fenêtre en haut à droite de la zone de travail, sous l'en-tête de
    /// l'application — ou la remet à sa position mémorisée.
    /// </summary>
    public void PlacerEnHautADroite()
    {
        var zone = SystemParameters.WorkArea;
        BornerHauteur();

        // Before the first layout, ActualWidth and ActualHeight are 0, so the declared width (360)
        // and an assumed height of 300 are used instead.
        var largeur = ActualWidth > 0 ? ActualWidth : Width;
        var hauteur = ActualHeight > 0 ? ActualHeight : 300;

        // Clamping keeps a spot remembered on a larger screen reachable. For example, x = 1900,
        // width 360 and a right edge of 1920 give Left = 1560.
        if (_positionMemorisee is var (x, y))
        {
            // La position mémorisée est ramenée dans la zone de travail.
            Left = Math.Max(zone.Left, Math.Min(x, zone.Right - largeur));
            Top = Math.Max(zone.Top, Math.Min(y, zone.Bottom - hauteur));
            return;
        }

        Left = zone.Right - largeur - MargeBord;
        // The window sits 72 below the top when it fits, is raised when it is too tall, and never
        // goes above zone.Top.
        Top = Math.Max(zone.Top, Math.Min(zone.Top + MargeHaut, zone.Bottom - hauteur - MargeBord));
    }

    /// <summary>
    /// Donne le focus clavier à une zone de saisie dès qu'elle devient visible.
    /// </summary>
    private void OnSaisieVisible(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not System.Windows.Controls.TextBox boite) return;
        // This is deferred at Input priority so focus lands after the template has been laid out.
        // The box may have been hidden again by then, hence the visibility check.
        boite.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
        {
            if (!boite.IsVisible) return;
            boite.Focus();
            Keyboard.Focus(boite);
        }));
    }

    private void OnEnteteMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is actually pressed.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // This is set before DragMove, so a SizeChanged raised during the drag does not snap the
        // window back to the corner.
        _ancree = false;
        DragMove();
        MemoriserPosition(); // gardé pour les prochains passages et redémarrages
    }

    private void MemoriserPosition()
    {
        // The in-memory position is set first, so it holds for the session even when saving fails.
        _positionMemorisee = (Left, Top);
        try
        {
            var reglages = SettingsService.Load();
            reglages.MesTachesLeft = Left;
            reglages.MesTachesTop = Top;
            SettingsService.Save(reglages);
        }
        catch
        {
            // Le déplacement a déjà eu lieu : la position vaut pour la session.
        }
    }

    private void OnFermerClick(object sender, RoutedEventArgs e) => Close();
}
