using DalvoNo.Core.Security.Services;

namespace DalvoNo.Core.Security
{
    /// <summary>
    /// Point d'accès centralisé au système de sécurité pour les vues
    /// (<c>SecuredElementBehavior</c>, <c>SecurityVisibilityConverter</c>, etc.)
    /// sans injection de dépendances directe.
    /// </summary>
    public static class SecurityGateway
    {
        /// <summary>
        /// Static state so views can check rights without injection; both stay null until
        /// Initialize runs.
        /// </summary>
        private static IIdentityVerificationService? _identity;
        private static ISecurityService? _security;

        public static void Initialize(IIdentityVerificationService identity, ISecurityService security)
        {
            _identity = identity;
            _security = security;
        }

        /// <summary>
        /// Retourne l'identifiant de l'utilisateur autorisé courant, ou <c>null</c>
        /// si le système de sécurité n'est pas initialisé ou si aucun utilisateur n'est connecté.
        /// </summary>
        public static Task<int?> GetAuthorizedUserIdAsync()
            => _identity?.GetAuthorizedUserIdAsync() ?? Task.FromResult<int?>(null);

        /// <summary>
        /// Vérifie si un utilisateur donné possède la permission d'exécuter une action sur une ressource.
        /// Retourne <c>true</c> inconditionnellement si le système de sécurité n'est pas initialisé.
        /// </summary>
        /// <param name="userId">Identifiant de l'utilisateur cible.</param>
        /// <param name="resource">Sélecteur de ressource (ex: <c>Security.Resources.Patients.PatientDetails</c>).</param>
        /// <param name="action">Sélecteur d'action (ex: <c>Security.Actions.Patient.Edit</c>).</param>
        public static async Task<bool> CanExecuteAsAsync(int? userId, string resource, string action)
        {
            // No security service yet means every check succeeds, e.g. during startup before
            // InitializePrism8.
            if (_security is null) return true;
            // An element with no resource or action is treated as unprotected and allowed.
            if (string.IsNullOrEmpty(resource) || string.IsNullOrEmpty(action)) return true;
            // Once initialised and protected, a missing user is always refused.
            if (userId is null) return false;
            return await _security.CanExecuteAsAsync(userId.Value, resource, action);
        }
    }
}
