using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa
{
    /// <summary>Garde-fou de saisie CHIFA : avertissement non bloquant sur bénéficiaire manquant.</summary>
    /// <remarks>
    /// Une nouvelle vente CHIFA sans <c>ClientSetId</c> (absent ou 0) n'est rattachée à aucun assuré : facturée à
    /// aucune caisse, comptée « organisme inconnu » dans les statistiques. L'opérateur est averti à l'enregistrement
    /// et peut quand même forcer.
    /// </remarks>
    internal static class BeneficiaireChifaGuard
    {
        public const string Titre = "Bénéficiaire manquant";
        public const string Question =
            "Cette vente CHIFA n'a pas de bénéficiaire.\n\nSans assuré rattaché, elle ne sera facturable à aucune "
            + "caisse, et les statistiques la compteront sous « organisme inconnu » plutôt qu'en CNAS ou en CASNOS.\n\n"
            + "Pour l'éviter : sélectionnez l'assuré sur l'écran CHIFA (carte insérée, bénéficiaire chargé), puis "
            + "enregistrez.\n\nEnregistrer quand même ?";

        /// <summary>
        /// Only unsaved sales (Id 0) are checked; a ClientSetId that is null or 0 both count as
        /// missing. Any other object type returns false.
        /// </summary>
        public static bool BeneficiaireManquant(object entite) =>
            entite is SortieVenteChifaSet sortie && sortie.Id == 0 && !(sortie.ClientSetId.HasValue && sortie.ClientSetId.Value != 0);
    }
}
