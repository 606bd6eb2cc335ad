/*
 * Builds the French user messages for failed saves and shows them as warning dialogs on the UI
 * thread.
 */
using System.Windows;

namespace DalvoNo.Modules.Core;

/// <summary>
/// Textes unifiés des échecs d'enregistrement.
/// </summary>
internal static class EchecEnregistrement
{
    public const string Concurrence =
        "Cet enregistrement a été modifié ou supprimé entre-temps. " +
        "Fermez puis rouvrez-le depuis le journal pour repartir de la version à jour.";

    public static string ReferenceManquante(string? nomContrainte)
        => $"Une référence liée à cette entrée est introuvable dans la base " +
           $"({NommerReference(nomContrainte)}). Elle a peut-être été supprimée ou n'est pas encore " +
           $"synchronisée sur ce poste. Resélectionnez-la puis réessayez.";

    /// <summary>
    /// Checks run in order using case-sensitive Contains, and the first match wins: a name
    /// containing both "Produit" and "Depot" gives "produit". Null, empty or unmatched names give
    /// "référence manquante".
    /// </summary>
    public static string NommerReference(string? nomContrainte)
    {
        if (string.IsNullOrEmpty(nomContrainte)) return "référence manquante";
        if (nomContrainte.Contains("Fournisseur")) return "fournisseur";
        if (nomContrainte.Contains("Produit")) return "produit";
        if (nomContrainte.Contains("Depot")) return "dépôt";
        if (nomContrainte.Contains("Client")) return "client";
        return "référence manquante";
    }

    /// <summary>
    /// Invoke runs the dialog on the UI thread and blocks the calling thread until the dialog is
    /// closed. When there is no current Application, nothing is shown.
    /// </summary>
    public static void Avertir(string message)
        => Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(message, "Enregistrement impossible",
                MessageBoxButton.OK, MessageBoxImage.Warning));
}
