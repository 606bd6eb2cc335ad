using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Jeton d'avertissement à apposer sur les écrans qui montrent ou qui retiennent le Numéro de Sécurité Sociale d'un
/// assuré.
///
/// <para>Lier <see cref="NssProperty"/> suffit : le jeton décide lui-même s'il se montre (carte surveillée) ou s'il
/// reste en retrait (numéro inconnu ou saisie invalide). Cliquer ouvre le dialogue de surveillance du titulaire.</para>
/// </summary>
public partial class NssSurveillanceBadge : UserControl
{
    #region Dependency properties

    /// <summary>NSS (brut, avec espaces ou traits) dont on suit la surveillance.</summary>
    public static readonly DependencyProperty NssProperty =
        DependencyProperty.Register(nameof(Nss), typeof(string), typeof(NssSurveillanceBadge),
            new PropertyMetadata(null, (d, _) => ((NssSurveillanceBadge)d).Appliquer()));

    /// <summary>Nom du titulaire, proposé pré-rempli dans le dialogue s'il n'est pas déjà enregistré.</summary>
    public static readonly DependencyProperty LibelleProperty =
        DependencyProperty.Register(nameof(Libelle), typeof(string), typeof(NssSurveillanceBadge),
            new PropertyMetadata(null));

    /// <summary>Affiche le motif dans le jeton lui-même (pastille autonome).</summary>
    public static readonly DependencyProperty AfficherMotifProperty =
        DependencyProperty.Register(nameof(AfficherMotif), typeof(bool), typeof(NssSurveillanceBadge),
            new PropertyMetadata(true, (d, _) => ((NssSurveillanceBadge)d).Appliquer()));

    /// <summary>Compacte : ne montre rien quand le numéro n'est pas surveillé.</summary>
    public static readonly DependencyProperty SeulementSiSurveilleeProperty =
        DependencyProperty.Register(nameof(SeulementSiSurveillee), typeof(bool), typeof(NssSurveillanceBadge),
            new PropertyMetadata(false, (d, _) => ((NssSurveillanceBadge)d).Appliquer()));

    public string Nss { get => (string)GetValue(NssProperty); set => SetValue(NssProperty, value); }
    public string Libelle { get => (string)GetValue(LibelleProperty); set => SetValue(LibelleProperty, value); }
    public bool AfficherMotif { get => (bool)GetValue(AfficherMotifProperty); set => SetValue(AfficherMotifProperty, value); }
    public bool SeulementSiSurveillee { get => (bool)GetValue(SeulementSiSurveilleeProperty); set => SetValue(SeulementSiSurveilleeProperty, value); }

    #endregion

    /// <summary>
    /// Rendering depends on a shared service event, so the badge subscribes only while loaded and
    /// unsubscribes on unload; a badge removed from the tree then stops being kept alive by the
    /// static event.
    /// </summary>
    public NssSurveillanceBadge()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Subscribing here instead of in the constructor means a control that is reloaded
            // subscribes once per load, matched by the removal in Unloaded.
            CartesSurveilleesService.Modifiees += Appliquer;
            // Refresh on load because the watched list may have changed while the control was out
            // of the tree and missed the event.
            Appliquer();
        };
        Unloaded += (_, _) => CartesSurveilleesService.Modifiees -= Appliquer;
    }

    /// <summary>
    /// Rebuilds the whole appearance from Nss, the flags and the service; it runs after every
    /// property change and service notification, so it must be idempotent.
    /// </summary>
    private void Appliquer()
    {
        // Modifiees may be raised from a background thread after an async save; touching Bouton
        // off the UI thread would throw.
        if (!CheckAccess())
        {
            // Skipped during dispatcher shutdown, where posting work would be pointless and the
            // badge is going away.
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(Appliquer));

            return;
        }

        // Null means an unusable number (null, empty or incomplete); every later lookup works on
        // the normalised form only.
        var nss = CartesSurveillees.Normaliser(Nss);
        if (nss is null)
        {
            // Numéro inconnu ou incomplet : pas de surveillance possible, on n'encombre pas.
            Visibility = Visibility.Collapsed;

            return;
        }

        var fiche = CartesSurveilleesService.Trouver(nss);
        if (fiche is not null)
        {
            var motif = AfficherMotif ? CartesSurveillees.Resume(fiche) : "Surveillée";
            Bouton.Content = "👁 " + motif;
            // Caps width so a long motif summary does not stretch the host layout.
            Bouton.MaxWidth = 260;
            // Resets the reduced opacity set by the unwatched branch, since the same button
            // switches between both states.
            Bouton.Opacity = 1;
            // Danger plein + texte contrasté : appliqué en référence au thème au lieu de figer le clair.
            Bouton.SetResourceReference(Control.BackgroundProperty, "Danger.Solid");
            Bouton.SetResourceReference(Control.BorderBrushProperty, "Danger.Solid");
            Bouton.SetResourceReference(Control.ForegroundProperty, "Danger.OnSolid");
            Bouton.ToolTip = CartesSurveillees.Infobulle(fiche);
            Visibility = Visibility.Visible;

            return;
        }

        // Carte non surveillée.
        if (SeulementSiSurveillee || !CartesSurveilleesService.PeutModifier())
        {
            Visibility = Visibility.Collapsed;

            return;
        }

        // Invitation discrète : vocabulaire neutre, pas d'alarme à vide.
        Bouton.Content = "👁";
        Bouton.Opacity = 0.55;
        // Background is set directly rather than by resource reference, which replaces any earlier
        // Danger.Solid reference on the same property.
        Bouton.Background = Brushes.Transparent;
        // Contour et texte en référence dynamique : la variante sombre ne reste pas clair-lavé sur fond sombre.
        Bouton.SetResourceReference(Control.BorderBrushProperty, "Border.Default");
        Bouton.SetResourceReference(Control.ForegroundProperty, "Text.Muted");
        Bouton.ToolTip = "Surveiller la carte CHIFA NSS " + nss;
        Visibility = Visibility.Visible;
    }

    private void OnClick(object sender, RoutedEventArgs e)
    {
        // Les conteneurs parents gèrent aussi le clic : il ne doit pas remonter.
        e.Handled = true;
        // Passes the raw Nss; Ouvrir normalises it and silently does nothing when unusable.
        SurveillerCarteWindow.Ouvrir(Nss, Libelle);
    }
}
