using System.Text.Json;
using DalvoNo.AI.Services;

namespace DalvoNo.Modules.CHIFA.Securite;

/// <summary>
/// Au démarrage du module CHIFA : une connexion agrément restée dans le coffre utilisateur
/// (repli de <see cref="ChifaSecretStore"/> quand la copie machine n'a pu être écrite) est reportée
/// dans la copie machine (qui efface alors le repli), pour que les autres comptes du poste
/// (agent, service) la lisent. Sans coffre (échec de sa résolution), rien n'est reporté.
/// </summary>
public static class ChifaSecretSync
{
    private const string SecretUtilisateur = "ChifaDbSecret";

    public static void Demarrer(SecureConfigService? coffre)
    {
        if (coffre == null) return;
        Task.Run(() => Synchroniser(coffre));
    }

    /// <summary>Vrai si une version plus récente du coffre a été reportée.</summary>
    internal static bool Synchroniser(SecureConfigService coffre)
    {
        try
        {
            if (!coffre.HasSecret(SecretUtilisateur)) return false;
            var contenu = JsonSerializer.Deserialize<ChifaSecretStore.Contenu>(coffre.GetSecret(SecretUtilisateur));
            if (contenu == null || string.IsNullOrEmpty(contenu.MotDePasse)) return false;

            // Une copie machine plus récente l'emporte : le repli périmé n'est pas reporté.
            if ((ChifaSecretStore.Lire()?.Version ?? 0) > contenu.Version) return false;
            return ChifaSecretStore.Ecrire(contenu.Version, contenu.MotDePasse, ChifaSecretSyncJournal);
        }
        catch (Exception ex)
        {
            ChifaSecretSyncJournal("synchronisation impossible : " + ex.Message);
            return false;
        }
    }

    private static void ChifaSecretSyncJournal(string ligne)
        => DalvoNo.Modules.CHIFA.Services.CarteChifaState.Journaliser("secret CHIFA : " + ligne);
}
