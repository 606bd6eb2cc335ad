using System;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.PhoneCapture;

namespace DalvoNo.Modules.Core.Capture;

/// <summary>
/// Démarrage défensif de la capture par téléphone.
///
/// Une exception non gérée dans un gestionnaire d'événement (un clic sur le bouton
/// "Prendre une photo") fait tomber l'application. Un certificat non accessible
/// sur ce poste (CryptographicException) est une indisponibilité normale à
/// signaler à l'utilisateur, pas une panne.
/// </summary>
public static class CapturePhoneGuard
{
    /// <summary>
    /// Démarre <see cref="CaptureViewModel.StartAsync"/> sans courir le risque de
    /// crasher l'application.
    /// </summary>
    public static async Task StartSafeAsync(this CaptureViewModel capture)
    {
        // With no capture there is nothing to start and no message is shown.
        if (capture is null) return;
        try
        {
            // Only CryptographicException is caught here; any other exception still reaches the
            // caller.
            await capture.StartAsync();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Shown through the dispatcher because the code after the await may run off the UI
            // thread. When there is no Application, no message is shown at all.
            Application.Current?.Dispatcher.Invoke(() =>
                MessageBox.Show(
                    "La capture par téléphone est indisponible sur ce poste " +
                    "(certificat non accessible). Vous pouvez continuer sans les " +
                    "photos ou les ajouter par un autre moyen.",
                    "Capture téléphone indisponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
        }
    }
}
