using DalvoNo.Modules.Configurations.Parametres.Services;

namespace DalvoNo.Modules.Sorties.LignesSorties;

/// <summary>
/// Évaluation de la date de péremption d'un produit : périmé (date passée) ou proche de la
/// péremption (dans le seuil défini par les paramètres).
/// </summary>
public static class PeremptionHelper
{
    /// <summary>
    /// Seuil d'alerte par défaut, en jours, quand les paramètres n'en fournissent pas.
    /// </summary>
    public const int SeuilParDefautJours = 90;

    /// <summary>
    /// Vrai si la date de péremption est passée (expiration strictement inférieure à aujourd'hui).
    /// </summary>
    public static bool EstPerime(DateTime? expiration)
        => expiration.HasValue && expiration.Value.Date < DateTime.Today;

    /// <summary>
    /// Vrai si la date tombe dans le seuil d'alerte défini par les paramètres
    /// (<c>SeuilProchePeremptionJours</c>). Un produit déjà périmé n'est pas
    /// signalé ici — il l'est par <see cref="EstPerime"/>.
    /// </summary>
    public static bool EstProchePeremption(DateTime? expiration)
    {
        // No date means no alert: the product is neither near expiry nor expired.
        if (expiration is not { } d)
        {
            return false;
        }
        var jour = d.Date;
        // Past dates are left to EstPerime, so a product is never both expired and near expiry.
        if (jour < DateTime.Today)
        {
            return false;
        }
        // The bound is inclusive: with a 90-day threshold, a date exactly 90 days from today is
        // still flagged, and a date 91 days away is not.
        var seuil = ParametresCache.Current?.SeuilProchePeremptionJours ?? SeuilParDefautJours;
        return jour <= DateTime.Today.AddDays(seuil);
    }

    /// <summary>Nombre de jours jusqu'à la péremption (négatif pour les produits périmés).</summary>
    public static int? JoursAvantPeremption(DateTime? expiration)
        => expiration is { } d ? (int)(d.Date - DateTime.Today).TotalDays : (int?)null;
}
