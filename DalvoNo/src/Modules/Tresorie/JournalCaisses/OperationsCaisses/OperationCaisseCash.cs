using System.Linq.Expressions;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

/// <summary>
/// Détermine si une opération représente un mouvement physique d'espèces dans la caisse du poste.
///
/// Règle métier : une opération compte en caisse si aucun client n'y est lié, ou si c'est une entrée.
/// </summary>
public static class OperationCaisseCash
{
    /// <summary>
    /// Prédicat de ligne SQL reproduisant <see cref="EstMouvementDeCaisse"/>.
    /// </summary>
    public static Expression<Func<OperationCaisseSet, bool>> MouvementsDeCaisse =>
        d => d.ClientSetId == null || d.TypeOperationCaisse == TypeOperationCaisse.Entree;

    /// <summary>
    /// Must stay equivalent to the MouvementsDeCaisse expression: one is evaluated in memory, the
    /// other translated to SQL, and they should never disagree. Example: a client outflow (credit)
    /// returns false, any operation without a client returns true.
    /// </summary>
    public static bool EstMouvementDeCaisse(int? clientSetId, TypeOperationCaisse type)
        => clientSetId == null || type == TypeOperationCaisse.Entree;

    /// <summary>
    /// Prédicat de ligne SQL ne ramenant que les opérations d'une session donnée ET effectivement
    /// comptées en caisse.
    /// </summary>
    public static Expression<Func<OperationCaisseSet, bool>> PourSession(int sessionSetId) =>
        o => o.SessionSetId == sessionSetId && (o.ClientSetId == null || o.TypeOperationCaisse == TypeOperationCaisse.Entree);
}
