using System.Collections.Generic;
using System.Text;

namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Requête de connexion mobile. Email + mot de passe ;
/// les métadonnées d'appareil permettent de bind le Refresh Token.
/// </summary>
/// <param name="Email">Courriel du compte.</param>
/// <param name="Password">Mot de passe en clair.</param>
/// <param name="DeviceId">Identifiant stable de l'appareil — obligatoire, sert à binder le refresh.</param>
/// <param name="DeviceNom">Nom convivial de l'appareil — optionnel.</param>
/// <param name="AppVersion">Version de l'application mobile — optionnel.</param>
public record MobileLoginRequest(
    string Email,
    string Password,
    string DeviceId,
    string? DeviceNom = null,
    string? AppVersion = null)
{
    /// <summary>
    /// Replaces the record's default member listing so ToString never writes the password; a
    /// property added to this record must also be appended here, or it will be missing from
    /// ToString output.
    /// </summary>
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Append takes null, so a null Email, DeviceNom or AppVersion prints as nothing after "= "
        // and does not throw.
        builder.Append("Email = ").Append(Email);
        // Only a fixed mask is written, so the output does not show whether the password is empty
        // or how long it is.
        builder.Append(", Password = ***");
        builder.Append(", DeviceId = ").Append(DeviceId);
        builder.Append(", DeviceNom = ").Append(DeviceNom);
        builder.Append(", AppVersion = ").Append(AppVersion);
        // Returning true tells ToString that members were written, so it puts a space before the
        // closing brace.
        return true;
    }
}

/// <summary>
/// Réponse au login réussi. Le RefreshToken est à conserver par le client
/// et à renvoyer lors du rafraîchissement.
/// </summary>
/// <param name="AccessToken">Jeton à inclure dans <c>Authorization: Bearer …</c>.</param>
/// <param name="ExpiresInSeconds">Durée de validité de l'AccessToken en secondes.</param>
/// <param name="RefreshToken">Token pour rotation.</param>
/// <param name="Officines">Officines accessibles à l'utilisateur pour permettre le choix du contexte.</param>
/// <param name="EstAdministrateur">True si l'utilisateur possède le rôle Administrateur (accès global).</param>
public record MobileLoginResponse(
    string AccessToken,
    int ExpiresInSeconds,
    string RefreshToken,
    IReadOnlyList<OfficineDto> Officines,
    bool EstAdministrateur = false);

/// <summary>
/// Requête de rafraîchissement. Le RefreshToken est rotatif : chaque utilisation émet
/// un nouveau Refresh&nbsp;Token et invalide l'ancien.
/// </summary>
/// <param name="RefreshToken">Token reçu lors du login ou d'un refresh précédent.</param>
/// <param name="DeviceId">Identifiant de l'appareil — doit matcher celui binder au login.</param>
public record RefreshRequest(
    string RefreshToken,
    string DeviceId);

/// <summary>
/// Réponse au refresh réussi. Le client doit remplacer
/// ses tokens courant par ceux reçus ici.
/// </summary>
/// <param name="EstAdministrateur">True si l'utilisateur possède le rôle Administrateur (accès global).</param>
public record RefreshResponse(
    string AccessToken,
    int ExpiresInSeconds,
    string RefreshToken,
    bool EstAdministrateur = false);
