using Microsoft.EntityFrameworkCore;
using Npgsql;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Core;

/// <summary>
/// Sauvegarde automatique :
/// - la même cause pour la même entrée n'est signalée qu'une fois, et la marque
///   est levée à la première sauvegarde qui réussit ;
/// - la contrainte de clé étrangère (23503) est signalée comme référence
///   manquante en utilisant le nom de la contrainte fourni par la base ;
/// - la concurrence optimiste est signalée clairement.
/// </summary>
internal sealed class EnregistrementAutomatique
{
    private readonly Action<string> _avertir;
    /// <summary>
    /// Holds "idEntete|cause" keys already reported; guarded by its own lock because saves may run
    /// concurrently.
    /// </summary>
    private readonly HashSet<string> _signales = new();

    public EnregistrementAutomatique(Action<string>? avertir = null)
        => _avertir = avertir ?? EchecEnregistrement.Avertir;

    /// <param name="idEntete">clé de regroupement de l'échec (achat, vente, inventaire, retour)</param>
    public async Task TenterAsync(Func<Task> enregistrer, int idEntete)
    {
        try
        {
            await enregistrer();
            // A successful save clears every key with this prefix; the trailing "|" keeps id 1
            // from clearing id 12.
            lock (_signales)
                _signales.RemoveWhere(s => s.StartsWith($"{idEntete}|", StringComparison.Ordinal));
        }
        catch (DbUpdateConcurrencyException)
        {
            Signaler(idEntete, "concurrence", EchecEnregistrement.Concurrence);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException
                                           {
                                               SqlState: PostgresErrorCodes.ForeignKeyViolation
                                           } pe)
        {
            // The constraint name is part of the key, so two different missing references on one
            // entry are each reported once.
            Signaler(idEntete, "fk:" + pe.ConstraintName,
                EchecEnregistrement.ReferenceManquante(pe.ConstraintName));
        }
    }

    private void Signaler(int idEntete, string cause, string message)
    {
        lock (_signales)
        {
            // Add returns false for a cause already reported, which suppresses the repeat warning.
            if (!_signales.Add($"{idEntete}|{cause}"))
                return;
        }
        // Called outside the lock, so a blocking dialog does not hold up other saves.
        _avertir(message);
    }
}
