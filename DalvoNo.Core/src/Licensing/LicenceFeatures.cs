using DalvoNo.Licensing;

namespace DalvoNo.Core.Licensing;

/// <summary>
/// Feature flags lus depuis le contenu signé du fichier <c>license.xml</c> en cours.
/// Permet de moduler l'UI (boutons visibles/masques) via binding XAML ou code-behind.
///
/// Etat publie apres chaque validation reussie. Avant cette premiere validation,
/// <see cref="EstChargee"/> vaut <c>false</c> et toutes les <see cref="Valeur"/> retournent <c>null</c>.
/// </summary>
public static class LicenceFeatures
{
    /// <summary>
    /// Levé juste après chaque (re)validation réussie du XML.
    ///
    /// Levé APRÈS la publication des valeurs : au moment de l'appel, <see cref="EstChargee"/>
    /// est vrai et <see cref="Valeur"/> retourne les bonnes valeurs.
    /// </summary>
    public static event Action? Chargees;

    /// <summary>
    /// Volatile, so a reader that sees the dictionary also sees the expiration and type that
    /// Publier wrote before it. EstChargee depends only on this field.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, string>? features;
    private static DateTime? expiration;
    private static LicenseType? type;

    /// <summary>Année à partir de laquelle une date de fin est une licence perpétuelle.</summary>
    private const int AnneePerpetuelle = 2099;

    /// <summary>Indique si les features ont ete chargees depuis une licence valide.</summary>
    public static bool EstChargee => features is not null;

    /// <summary>
    /// Date d'expiration <b>UTC</b> de la licence en cours, ou <c>null</c> si pas encore validee.
    /// Quand son année atteint 2099, la licence est <b>perpétuelle</b>. Utiliser
    /// <see cref="EstPerpetuelle"/> pour raisonner ; jamais la date brute.
    /// </summary>
    public static DateTime? Expiration => expiration;

    /// <summary>
    /// Vraie quand la date de fin de la licence en cours signifie qu'elle <b>ne finit jamais</b>
    /// (cf. <see cref="EstDatePerpetuelle(DateTime?)"/>). Faux tant que l'état n'est pas connu.
    /// </summary>
    public static bool EstPerpetuelle => EstDatePerpetuelle(expiration);

    /// <summary>
    /// Renvoie vrai si <paramref name="fin"/> signifie « licence perpétuelle » (date de fin dont
    /// l'année vaut 2099, ou au-delà).
    /// </summary>
    public static bool EstDatePerpetuelle(DateTime? fin) => fin is { Year: >= AnneePerpetuelle };

    /// <summary>
    /// Variante texte de <see cref="EstDatePerpetuelle(DateTime?)"/> pour des dates au format
    /// ISO 8601. Valeur absente, mal formée ou d'année inférieure à 2099 ⇒ <c>false</c>.
    /// </summary>
    public static bool EstDatePerpetuelle(string? fin)
    {
        // A null, empty or blank value means "not perpetual"; it is never treated as an unknown
        // that could be perpetual.
        if (string.IsNullOrWhiteSpace(fin))
        {
            return false;
        }
        // Année = 4 premiers caractères (ISO 8601, ex. « 2099-12-31 », « 2099 »).
        return fin.Length >= 4
            && int.TryParse(fin.AsSpan(0, 4), out var annee)
            && annee >= AnneePerpetuelle;
    }

    /// <summary>Type de licence (abonnement / essai). <c>null</c> si pas encore validee.</summary>
    public static LicenseType? Type => type;

    /// <summary>Vrai si la licence en cours est un essai (pas un abonnement payant).</summary>
    public static bool EstEssai => type == LicenseType.Trial;

    /// <summary>
    /// Jours restants avant l'expiration (partie entière arrondie supérieure). <c>null</c> si la
    /// licence n'est pas encore validée. Une date déjà passée donne 0, jamais une valeur négative.
    /// </summary>
    public static int? JoursRestants
    {
        get
        {
            if (expiration is not { } fin)
            {
                return null;
            }

            // Both sides are UTC. Example: 1.2 days left gives Ceiling 2; 30 minutes left gives 1;
            // any past date gives 0.
            var restant = fin - DateTime.UtcNow;
            return restant <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(restant.TotalDays);
        }
    }

    /// <summary>
    /// Lit la valeur associee a une cle. Retourne <c>null</c> si la cle est absente, vide ou si
    /// aucune licence n'a encore ete chargee.
    /// Comparaison case-insensitive (Dictionary avec StringComparer.OrdinalIgnoreCase).
    /// </summary>
    public static string? Valeur(string cle)
    {
        // Local copy, so a concurrent Publier cannot swap the dictionary between the null check
        // and the lookup.
        var f = features;
        if (f is null || string.IsNullOrEmpty(cle))
        {
            return null;
        }

        // A blank value counts as absent. A real value is returned trimmed, so " oui " reads as
        // "oui".
        return f.TryGetValue(cle, out var valeur) && !string.IsNullOrWhiteSpace(valeur)
            ? valeur.Trim()
            : null;
    }

    /// <summary>
    /// Revalide le <c>license.xml</c> sans afficher la fenêtre d'activation, en forçant une
    /// <b>relecture disque</b> — jamais le résultat déjà publié en mémoire.
    ///
    /// Publie les features en cas de succès. Tolère toute exception : un appelant de fond ne
    /// doit pas pouvoir planter parce qu'une revalidation échoue.
    /// </summary>
    /// <returns>
    /// <c>true</c> si la licence est (re)validée après l'appel. Faux signifie « pas valide » ou
    /// revalidation impossible.
    /// </returns>
    public static Task<bool> RevaliderAsync() => LicenseValidator.RevaliderSansUiAsync();

    /// <summary>
    /// Publie le contenu signé d'une licence valide.
    /// Lève <see cref="Chargees"/> en dernier, valeurs publiées.
    /// </summary>
    internal static void Publier(LicenseData donnees)
    {
        // Expiration and type are written before features. Features is the volatile flag, so
        // readers never see EstChargee true alongside stale dates.
        expiration = donnees.ExpirationDate;
        type = donnees.LicenseType;
        // This is a copy with a case-insensitive comparer. Null Features becomes an empty
        // dictionary, so EstChargee is true even for a licence without flags.
        features = new Dictionary<string, string>(
            donnees.Features ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        // Raised on the validating thread while the validator's gate is still held. A handler that
        // blocks waiting on RevaliderAsync would never return.
        Chargees?.Invoke();
    }
}
