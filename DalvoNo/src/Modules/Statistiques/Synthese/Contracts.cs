using System.Collections.Generic;

namespace DalvoNo.Modules.Statistiques.Synthese;

/// <summary>
/// Actions suggérées.
/// </summary>
public sealed record Recommandation(bool Prioritaire, string Texte)
{
    /// <summary>Colour of the item's dot: red when it comes first.</summary>
    public string Couleur => Prioritaire ? "Crimson" : "Gray";
}

/// <summary>
/// Instantané déterministe → ce qui s'affiche tout de suite, hors ligne.
/// <see cref="Donnees"/> liste les chiffres effectivement utilisés : c'est
/// ce même bloc qui sera envoyé à l'IA, donc le pharmacien peut vérifier
/// la conclusion en se reportant aux mêmes chiffres à côté.
/// </summary>
public sealed class SyntheseResultat
{
    /// <summary>
    /// Lists are stored as given, not copied; callers must not mutate them after publishing.
    /// </summary>
    public SyntheseResultat(IReadOnlyList<Constat> constats,
                            IReadOnlyList<Recommandation> recommandations,
                            IReadOnlyList<KeyValuePair<string, string>> donnees)
    {
        Constats = constats;
        Recommandations = recommandations;
        Donnees = donnees;
    }

    public IReadOnlyList<Constat> Constats { get; }
    public IReadOnlyList<Recommandation> Recommandations { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Donnees { get; }

    /// <summary>
    /// Donnees is ignored here: a result with figures but no finding or recommendation counts as
    /// empty and disables the AI analysis.
    /// </summary>
    public bool EstVide => Constats.Count == 0 && Recommandations.Count == 0;

    /// <summary>
    /// Shared instance used whenever a result is null or its rules throw.
    /// </summary>
    public static SyntheseResultat Vide { get; } = new(
        new List<Constat>(), new List<Recommandation>(),
        new List<KeyValuePair<string, string>>());
}
