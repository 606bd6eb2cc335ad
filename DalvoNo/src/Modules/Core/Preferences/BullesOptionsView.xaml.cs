/*
 * Shows two check boxes that switch the hover bubbles of one screen on or off, panel by panel,
 * using the shared BullesSurvol.Courant state. Changing Ecran, AvecDetails or AvecEquivalents, and
 * the Loaded event, all call Relire, which hides the box of any panel the screen does not offer
 * and reloads both check states. CaseChangee writes ticked states back, but only for panels the
 * screen offers.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Core.Preferences;

/// <summary>Deux cases à cocher qui activent ou non les bulles de survol d'un écran ; une case est masquée si l'écran ne propose pas ce panneau.</summary>
public partial class BullesOptionsView : UserControl
{
    /// <summary>Identifiant de l'écran dont on règle les bulles.</summary>
    public static readonly DependencyProperty EcranProperty = DependencyProperty.Register(
        nameof(Ecran), typeof(string), typeof(BullesOptionsView),
        new PropertyMetadata(null, (d, _) => ((BullesOptionsView)d).Relire()));

    public static readonly DependencyProperty AvecDetailsProperty = DependencyProperty.Register(
        nameof(AvecDetails), typeof(bool), typeof(BullesOptionsView),
        new PropertyMetadata(false, (d, _) => ((BullesOptionsView)d).Relire()));

    public static readonly DependencyProperty AvecEquivalentsProperty = DependencyProperty.Register(
        nameof(AvecEquivalents), typeof(bool), typeof(BullesOptionsView),
        new PropertyMetadata(false, (d, _) => ((BullesOptionsView)d).Relire()));

    /// <summary>
    /// True while Relire sets the boxes, so CaseChangee ignores those programmatic changes instead
    /// of writing them back.
    /// </summary>
    private bool _relecture;

    public BullesOptionsView()
    {
        InitializeComponent();
        // Property callbacks return early in Relire until the control is loaded, so this call
        // applies any values set before loading.
        Loaded += (_, _) => Relire();
    }

    public string Ecran
    {
        get => (string)GetValue(EcranProperty);
        set => SetValue(EcranProperty, value);
    }

    public bool AvecDetails
    {
        get => (bool)GetValue(AvecDetailsProperty);
        set => SetValue(AvecDetailsProperty, value);
    }

    public bool AvecEquivalents
    {
        get => (bool)GetValue(AvecEquivalentsProperty);
        set => SetValue(AvecEquivalentsProperty, value);
    }

    private void Relire()
    {
        if (!IsLoaded) { return; }
        _relecture = true;
        try
        {
            CaseDetails.Visibility = AvecDetails ? Visibility.Visible : Visibility.Collapsed;
            CaseEquivalents.Visibility = AvecEquivalents ? Visibility.Visible : Visibility.Collapsed;
            // With a null or blank Ecran, EstActif returns false, so both boxes show unchecked.
            CaseDetails.IsChecked = BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Details);
            CaseEquivalents.IsChecked = BullesSurvol.Courant.EstActif(Ecran, PanneauBulle.Equivalents);
        }
        finally
        {
            _relecture = false;
        }
    }

    private void CaseChangee(object expediteur, RoutedEventArgs e)
    {
        if (_relecture) { return; }
        // A hidden box is never written, so its stored state stays as it was.
        if (AvecDetails) { BullesSurvol.Courant.Definir(Ecran, PanneauBulle.Details, CaseDetails.IsChecked == true); }
        if (AvecEquivalents) { BullesSurvol.Courant.Definir(Ecran, PanneauBulle.Equivalents, CaseEquivalents.IsChecked == true); }
    }
}
