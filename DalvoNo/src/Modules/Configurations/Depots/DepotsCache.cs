using System.Collections.Generic;
using System.Linq;
using DalvoNo.Models;

namespace DalvoNo.Modules.Configurations.Depots;

/// <summary>
/// Cache de l'identifiant du dépôt principal.
/// <para>
/// Le cache est alimenté au démarrage (<see cref="DalvoNo.Setup.Demarrage.PreparerBaseAsync"/>), puis par
/// <see cref="DepotsViewModel"/> après chaque élection de dépôt principal.
/// </para>
/// </summary>
public static class DepotsCache
{
    /// <summary>
    /// Used until the first Set call with a non-empty list, so PrincipalId is never zero or unset.
    /// </summary>
    private const int FallbackId = 1;

    /// <summary>Dernier identifiant connu du dépôt principal.</summary>
    public static int PrincipalId { get; private set; } = FallbackId;

    /// <summary>Alimente le cache depuis la liste complète des dépôts.</summary>
    public static void Set(IEnumerable<DepotSet>? depots)
    {
        // A null or empty list keeps the previous value rather than resetting it, so the cache
        // never points at nothing.
        if (depots is null) return;
        var list = depots.ToList();
        if (list.Count == 0) return;

        var principal = list.FirstOrDefault(d => d.IsPrincipale);
        // With no depot flagged principal, the smallest Id is used, the same fallback the view
        // model applies.
        principal ??= list.OrderBy(d => d.Id).First();
        PrincipalId = principal.Id;
    }
}
