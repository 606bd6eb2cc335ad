namespace DalvoNo.Modules.Taches;

/// <summary>
/// Ce que voient les veilleurs.
///
/// <para>
/// Un veilleur ne fait AUCUNE écriture en base : il LIT l'état du monde
/// et dit lequel mérite qu'on s'en occupe.
/// </para>
/// </summary>
public sealed class DetectionTaches
{
    /// <summary>
    /// Clé de chaque dossier CONSULTÉ — signalé ou non.
    ///
    /// <para>Permet de distinguer « le dossier a disparu » de « le dossier
    /// n'est pas signalé cette fois ».</para>
    /// </summary>
    public HashSet<string> ClesValides { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Only dossiers that passed every filter appear here; each key is also in ClesValides.
    /// </summary>
    public List<SignalTache> Signaux { get; } = new();
}
