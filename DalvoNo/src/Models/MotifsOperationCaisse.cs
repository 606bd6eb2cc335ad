namespace DalvoNo.Models;

/// <summary>
/// Motifs de caisse observables : tous sauf ceux jamais écrits, dans l'ordre de déclaration.
/// </summary>
public static class MotifsOperationCaisse
{
    /// <summary>
    /// The motifs here are left out of Observables and out of EstObservable.
    /// </summary>
    private static readonly HashSet<MotifOperationCaisse> JamaisEcrits =
    [
        MotifOperationCaisse.VersementClient,
        MotifOperationCaisse.AvanceClientSurCommande,
        MotifOperationCaisse.ServicePharmacie,
    ];

    /// <summary>
    /// The list is computed once, when the type is first used, in ascending numeric value order.
    /// </summary>
    public static IReadOnlyList<MotifOperationCaisse> Observables { get; } = Enum
        .GetValues<MotifOperationCaisse>()
        .Where(m => !JamaisEcrits.Contains(m))
        .OrderBy(m => (int)m)
        .ToList();

    public static bool EstObservable(MotifOperationCaisse motif) => !JamaisEcrits.Contains(motif);
}
