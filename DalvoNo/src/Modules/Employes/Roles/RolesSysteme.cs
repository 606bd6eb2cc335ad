/*
 * Recognises the two built-in role codes without regard to case, and picks the type label shown
 * for a role. The admin code is tested first, so it is always reported as locked.
 */
namespace DalvoNo.Modules.Employes.Roles
{
    /// <summary>
    /// Codes des rôles système.
    /// </summary>
    public static class RolesSysteme
    {
        public const string Admin = "admin";
        public const string Vendeur = "vendeur";

        public static bool EstAdmin(string code) =>
            string.Equals(code, Admin, System.StringComparison.OrdinalIgnoreCase);

        public static bool EstVendeur(string code) =>
            string.Equals(code, Vendeur, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Type affiché sur le rôle : système / livré / personnalisé.
        /// </summary>
        public static string Type(string code, bool estParDefaut)
        {
            if (EstAdmin(code))    return "Système (verrouillé)";
            // Any non-empty code counts as shipped even when estParDefaut is false, e.g.
            // Type("vendeur", false) gives "Livré, modifiable". Only a null or empty code not
            // marked as default is custom.
            if (estParDefaut || !string.IsNullOrEmpty(code))
                return "Livré, modifiable";
            return "Personnalisé";
        }
    }
}
