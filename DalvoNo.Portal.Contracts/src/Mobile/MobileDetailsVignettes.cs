namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>
/// Cibles d'application des vignettes : inventaire ou
/// régularisation. Les deux accessibles par la même requête.
/// </summary>
public static class CiblesVignettes
{
    /// <summary>
    /// These are lowercase string keys matched exactly; both targets are served by the same
    /// request.
    /// </summary>
    public const string Inventaire = "inventaire";
    public const string Regularisation = "regularisation";
}

/// <summary>Résultat de la reconnaissance d'une vignette analysée.</summary>
public static class StatutsVignette
{
    /// <summary>
    /// These values are compared as exact lowercase strings.
    /// </summary>
    public const string Reconnu = "reconnu";
    public const string Ambigu = "ambigu";
    public const string Inconnu = "inconnu";
}
