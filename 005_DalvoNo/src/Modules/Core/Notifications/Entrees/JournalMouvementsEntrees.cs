using DalvoNo.Models;

namespace DalvoNo.Modules.Core.Notifications.Entrees;

/// <summary>
/// Journal des mouvements d'entrée : son réglage (AlertesMouvementsEntrees, ligne 1) est gardé en
/// cache jusqu'à <see cref="Invalider"/>.
/// </summary>
public static class JournalMouvementsEntrees
{
    private static AlerteMouvementsEntreesSet? _reglage;

    /// <summary>La prochaine lecture du réglage interroge la base.</summary>
    public static void Invalider() => _reglage = null;
}
