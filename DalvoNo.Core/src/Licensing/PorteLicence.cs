using System.Windows;

namespace DalvoNo.Core.Licensing;

/// <summary>
/// Verrou des actions de l'application : ouvert tant que la licence validée au démarrage
/// (ou revalidée depuis) n'a pas expiré. Fermé avant toute validation réussie.
/// </summary>
public static class PorteLicence
{
    /// <summary>
    /// Vrai si une licence valide a été publiée (<see cref="LicenceFeatures.Chargees"/>) et que
    /// sa date de fin (UTC) n'est pas dépassée.
    /// </summary>
    public static bool EstOuverte =>
        LicenceFeatures.EstChargee && LicenceFeatures.Expiration is { } fin && fin > DateTime.UtcNow;

    /// <summary>
    /// Laisse passer l'action si la porte est ouverte. Sinon, signale le verrou (action nommée par
    /// <paramref name="caption"/>) et propose de réactiver le poste ; l'action est refusée dans
    /// tous les cas, la réactivation se faisant à part.
    /// </summary>
    public static bool Autoriser(string? caption)
    {
        if (EstOuverte)
        {
            return true;
        }

        var action = caption is null ? "Cette action" : $"« {caption} »";
        var choix = MessageBox.Show(
            $"{action} est verrouillée : la licence de ce poste n'est plus valide.\n\nRéactiver le poste maintenant ?",
            "DalvoNo — Licence",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes ? ChoixVerrou.Reactiver : ChoixVerrou.Quitter;

        if (choix == ChoixVerrou.Reactiver)
        {
            // Fenêtre d'activation si la licence reste invalide ; la porte se rouvre à la publication.
            _ = LicenseValidator.ReactiverAsync();
        }

        return false;
    }
}
