using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalvoNo.Infrastructure.Assistance;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Indicateur d'assistance à distance.
///
/// La pastille s'affiche dès que le poste peut être aidé ; elle propose
/// d'activer l'assistance tant que celle-ci ne l'est pas.
///
/// Le rafraîchissement se fait hors du thread d'interface, à intervalle
/// régulier tant que l'indicateur est chargé.
/// </summary>
public partial class AssistanceDistancePastille : UserControl
{
    /// <summary>
    /// Reprise de la passe toutes les quinze minutes, tant que l'indicateur
    /// est chargé.
    /// </summary>
    static readonly TimeSpan Intervalle = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The timer fires on the UI thread, and each tick starts a refresh without awaiting it.
    /// </summary>
    readonly DispatcherTimer _minuteur = new() { Interval = Intervalle };
    /// <summary>
    /// Static, so the activation prompt opens at most once per process, across every instance of
    /// the badge.
    /// </summary>
    static int _inviteOuverte;

    AssistanceDistance.EtatPastille _etat;
    /// <summary>
    /// Set to 1 while a refresh is running; a tick that arrives meanwhile is dropped rather than
    /// queued.
    /// </summary>
    int _enCours;

    public AssistanceDistancePastille()
    {
        InitializeComponent();
        _minuteur.Tick += (_, _) => _ = RafraichirAsync();
        Loaded += (_, _) =>
        {
            _minuteur.Start();
            _ = RafraichirAsync();
        };
        // Stopping on Unloaded ends refreshes for a badge that is no longer shown; Loaded starts
        // them again.
        Unloaded += (_, _) => _minuteur.Stop();
    }

    async Task RafraichirAsync()
    {
        if (Interlocked.Exchange(ref _enCours, 1) == 1)
        {
            return;
        }

        var inviteUtile = false;
        try
        {
            // The checks run on the thread pool; Afficher below runs after the await, back on the
            // UI thread.
            var etat = await Task.Run(async () =>
            {
                // Sur un poste client, la passe indique aussi si l'invite
                // d'activation est utile.
                if (AssistanceDistance.EstPosteClient())
                {
                    inviteUtile = await AssistanceDistance.PasserAsync();
                }

                return AssistanceDistance.LirePastille();
            });

            Afficher(etat);
        }
        catch
        {
            // L'indicateur est purement diagnostique : il ne doit jamais faire
            // apparaître d'erreur au milieu du travail en cours.
        }
        finally
        {
            // The flag is released before the prompt, because ActiverAsync calls RafraichirAsync
            // again; otherwise that refresh would be skipped.
            Interlocked.Exchange(ref _enCours, 0);
        }

        // L'invite de confirmation vient après l'affichage, pour laisser
        // repartir l'interface ; elle n'est proposée qu'une seule fois.
        if (inviteUtile && Interlocked.Exchange(ref _inviteOuverte, 1) == 0)
        {
            // The prompt flag is never reset, so a later pass that again finds the prompt useful
            // does not reopen it.
            await ActiverAsync();
        }
    }

    /// <summary>
    /// Active l'assistance à distance par un geste explicite, avec élévation
    /// des droits.
    /// </summary>
    async Task ActiverAsync()
    {
        try
        {
            // Disabled while elevation runs, so repeated clicks cannot stack requests.
            Bouton.IsEnabled = false;
            // Le Task.Run est indispensable : sans lui l'élévation occuperait
            // le thread d'interface jusqu'à la réponse.
            await Task.Run(App.TryElevatedAssistance);
            await RafraichirAsync();
        }
        catch
        {
        }
        finally
        {
            // Re-enabled even when elevation fails or is declined, so the user can try again.
            Bouton.IsEnabled = true;
        }
    }

    void Afficher(AssistanceDistance.EtatPastille etat)
    {
        _etat = etat;

        // Any state other than Absente shows the badge; the states other than AActiver are shown
        // as active.
        Bouton.Visibility = etat == AssistanceDistance.EtatPastille.Absente
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (etat == AssistanceDistance.EtatPastille.AActiver)
        {
            Bouton.Content = "Activer l'assistance";
            Bouton.ToolTip = "Permet au support SoldaVo de se connecter à ce poste. Une confirmation d'administrateur est demandée une seule fois.";
            Bouton.Cursor = Cursors.Hand;
            // Resource references, not fixed brushes, so the colours follow theme changes.
            Bouton.SetResourceReference(BackgroundProperty, "Ext.AmberSolid");
            Bouton.SetResourceReference(BorderBrushProperty, "Ext.AmberSolid");
            Bouton.SetResourceReference(ForegroundProperty, "Ext.AmberTextDeep");
        }
        else
        {
            Bouton.Content = "Assistance active";
            Bouton.ToolTip = "Le support SoldaVo peut se connecter à ce poste pour vous aider. Chaque poste a son propre mot de passe, et une fenêtre s'affiche pendant une connexion.";
            Bouton.Cursor = Cursors.Arrow;
            // Set to Transparent directly, which replaces the resource reference set in the
            // AActiver branch.
            Bouton.Background = Brushes.Transparent;
            Bouton.SetResourceReference(BorderBrushProperty, "Text.OnPanel");
            Bouton.SetResourceReference(ForegroundProperty, "Text.OnPanel");
        }
    }

    async void OnClick(object sender, RoutedEventArgs e)
    {
        // A click does something only in the AActiver state; the active badge is informational.
        if (_etat != AssistanceDistance.EtatPastille.AActiver)
        {
            return;
        }

        await ActiverAsync();
    }
}
