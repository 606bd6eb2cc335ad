using System;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.CHIFA.Surveillance;

/// <summary>
/// Dialogue de surveillance d'une carte CHIFA (modal).
///
/// <para>Le motif est le cœur de l'outil : il dit à l'équipe POURQUOI la carte est surveillée (usage frauduleux avéré,
/// carte empruntée, suspicion de revente) et la conduite à tenir. L'utilisateur coche « prévenir à chaque lecture » :
/// cela active l'alerte sur le titulaire.</para>
///
/// <para>Enregistrer, modifier et retirer exigent le droit Notifications ▸ Modifier
/// (<see cref="CartesSurveilleesService.PeutModifier"/>).</para>
/// </summary>
public partial class SurveillerCarteWindow : Window
{
    private readonly string _nss;
    private readonly string? _libelle;
    private readonly CarteSurveillee? _existante;

    /// <summary>
    /// Private so callers go through Ouvrir, which filters out unusable numbers first, or Creer.
    /// </summary>
    private SurveillerCarteWindow(string nss, string? libelle)
    {
        InitializeComponent();
        // Taille d'affichage réglée par UiScale.
        UiScale.AttachConsumer(this);

        // Falls back to the raw text so a direct call with an unnormalisable number still shows
        // something instead of failing.
        _nss = CartesSurveillees.Normaliser(nss) ?? nss;
        _existante = CartesSurveilleesService.Trouver(_nss);
        // An empty caller name falls back to the name already stored, so opening from a screen
        // without a name does not erase it on save.
        _libelle = string.IsNullOrWhiteSpace(libelle) ? _existante?.Libelle : libelle;

        Identite.Text = string.IsNullOrWhiteSpace(_libelle) ? "NSS " + _nss : "NSS " + _nss + " · " + _libelle;

        if (_existante is not null)
        {
            Titre.Text = "👁 Carte CHIFA surveillée";
            Motif.Text = _existante.Motif ?? string.Empty;
            Valider.Content = "Enregistrer le motif";
            Retirer.Visibility = Visibility.Visible;
            if (_existante.AjouteLe is { } depuis) Identite.Text += $" · surveillée depuis le {depuis:dd/MM/yyyy}";
        }

        // Without the right every input is locked up front; OnValider is then unreachable through
        // the disabled button.
        var peut = CartesSurveilleesService.PeutModifier();
        if (!peut)
        {
            Motif.IsReadOnly = true;
            ActiverAlerte.IsEnabled = false;
            Valider.IsEnabled = false;
            Retirer.IsEnabled = false;
            MontrerErreur("Vous n'avez pas le droit de modifier la surveillance des cartes (Notifications ▸ Modifier).");
        }

        // Reading the alert setting is asynchronous, so it runs after display instead of blocking
        // construction.
        Loaded += async (_, _) =>
        {
            Motif.Focus();
            Motif.CaretIndex = Motif.Text.Length;
            // Le paramétrage de l'alerte est tenu à jour de l'autre côté (Paramètres ▸ Notifications).
            var alerte = await CartesSurveilleesService.LireAlerteAsync();
            // When the alert is already active elsewhere the box is locked checked; OnValider then
            // sends false because it requires IsEnabled, leaving that setting untouched.
            if (alerte.Previent)
            {
                // La case s'affiche déjà cochée mais n'est pas modifiable ici : on le dit pour que l'équipe comprenne.
                ActiverAlerte.IsChecked = true;
                ActiverAlerte.IsEnabled = false;
                EtatAlerte.Text = alerte.ParTelegram
                    ? "✓ L'alerte est déjà active : le titulaire est prévenu à chaque lecture d'une carte surveillée (Paramètres ▸ Notifications)."
                    : "✓ L'alerte est déjà active (notification mobile). Telegram se règle dans Paramètres ▸ Notifications.";
            }
            else
            {
                // Pre-checked only for users who may modify; for others it stays unchecked and
                // disabled.
                ActiverAlerte.IsChecked = peut;
                EtatAlerte.Text = "L'alerte « Carte CHIFA d'un assuré surveillé » est coupée : sans elle, la surveillance"
                                + " reste visible à l'écran seulement.";
            }
        };
    }

    /// <summary>
    /// Builds the window without normalising or showing it, unlike Ouvrir.
    /// </summary>
    internal static SurveillerCarteWindow Creer(string nss, string? libelle) => new(nss, libelle);

    /// <summary>Ouvre le dialogue pour la carte NSS donnée ; sans objet si le numéro n'est pas exploitable.</summary>
    public static void Ouvrir(string? nss, string? libelle)
    {
        var normalise = CartesSurveillees.Normaliser(nss);
        if (normalise is null) return;

        // Covers both construction (service lookups) and ShowDialog.
        try
        {
            var dialogue = new SurveillerCarteWindow(normalise, libelle);
            dialogue.ShowDialog();
        }
        catch (Exception exception)
        {
            // Un dialogue qui échoue à s'ouvrir ne doit pas emporter l'écran sous-jacent avec lui.
            MessageBox.Show("Surveillance de la carte impossible : " + exception.Message,
                "Carte CHIFA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void MontrerErreur(string message)
    {
        Erreur.Text = message;
        Erreur.Visibility = Visibility.Visible;
    }

    #region Actions

    private async void OnValider(object sender, RoutedEventArgs e)
    {
        // Disabled during the await so a double click cannot start two saves.
        Valider.IsEnabled = false;
        try
        {
            await CartesSurveilleesService.SurveillerAsync(_nss, _libelle, Motif.Text, ActiverAlerte.IsEnabled && ActiverAlerte.IsChecked == true);
            // Setting DialogResult closes the modal dialog; it is reached only when the save
            // succeeded.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // GetBaseException shows the innermost cause, typically the database error under EF
            // Core wrappers.
            MontrerErreur("Enregistrement impossible : " + exception.GetBaseException().Message);
            Valider.IsEnabled = true;
        }
    }

    private async void OnRetirer(object sender, RoutedEventArgs e)
    {
        // Default button is No so an accidental Enter does not remove the surveillance.
        if (MessageBox.Show(this, "Retirer la carte NSS " + _nss + " de la surveillance ?", "Carte CHIFA",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        Retirer.IsEnabled = false;
        try
        {
            await CartesSurveilleesService.RetirerAsync(_nss);
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MontrerErreur("Retrait impossible : " + exception.GetBaseException().Message);
            Retirer.IsEnabled = true;
        }
    }

    private void OnAnnuler(object sender, RoutedEventArgs e) => Close();

    #endregion
}
