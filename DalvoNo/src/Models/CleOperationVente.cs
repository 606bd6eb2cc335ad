using System;
using Npgsql;

namespace DalvoNo.Models;

/// <summary>
/// Clé d'idempotence d'une opération de vente POS.
/// </summary>
public static class CleOperationVente
{
    /// <summary>
    /// Longueur max de la clé d'idempotence.
    /// </summary>
    public const int LongueurMax = 64;

    /// <summary>
    /// Nom de l'index unique qui porte l'idempotence POS, comparé au
    /// <see cref="PostgresException.ConstraintName"/> typé — jamais au message d'erreur libre.
    /// </summary>
    public const string Indice = "IX_Sorties_OperationId";

    /// <summary>
    /// Normalise la clé reçue d'un POS : blanche ⇒ <c>null</c> ; au-delà de
    /// <see cref="LongueurMax"/> ⇒ <c>null</c> aussi.
    /// </summary>
    public static string? Normaliser(string? operationId)
        => string.IsNullOrWhiteSpace(operationId) || operationId.Length > LongueurMax
            ? null
            : operationId;

    /// <summary>
    /// Vrai si <paramref name="ex"/> (ou une de ses causes) est la violation d'unicité de
    /// l'index d'idempotence POS.
    /// </summary>
    public static bool EstDoublon(Exception ex)
    {
        // Walks the whole InnerException chain because the PostgresException is usually wrapped,
        // for example by an EF Core update exception. The loop ends when InnerException is null.
        for (var e = ex; e is not null; e = e.InnerException!)
        {
            // SqlState 23505 is the PostgreSQL unique_violation code. Also checking the constraint
            // name keeps violations on other unique indexes from being taken as duplicate POS
            // operations.
            if (e is PostgresException pg
                && pg.SqlState == "23505"
                && pg.ConstraintName == Indice)
            {
                return true;
            }
        }

        return false;
    }
}
