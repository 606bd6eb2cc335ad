using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace DalvoNo.Modules.Core.Exceptions;

/// <summary>Titre et message d'une erreur, prêts à montrer à l'utilisatrice.</summary>
public readonly record struct TraductionErreur(string Titre, string UserMessage);

/// <summary>
/// Traduit les erreurs de la base (PostgreSQL via EF Core) en messages lisibles, et les classe :
/// règle métier refusée par la base, panne transitoire, ou autre.
/// </summary>
public static class DbExceptionTranslator
{
    public static TraductionErreur Translate(Exception ex)
    {
        if (ex is null) return new("Erreur", "Erreur inconnue.");

        if (Trouver<DbUpdateConcurrencyException>(ex) is not null)
            return new("Enregistrement modifié", EchecEnregistrement.Concurrence);

        var pg = Trouver<PostgresException>(ex);
        if (pg is not null)
        {
            switch (pg.SqlState)
            {
                case PostgresErrorCodes.ForeignKeyViolation:
                    // Une suppression refusée (d'autres données la référencent) ou une référence absente.
                    return EstSuppression(ex)
                        ? new("Suppression impossible",
                            "Cet enregistrement ne peut pas être supprimé : d'autres données s'appuient encore sur lui"
                            + (string.IsNullOrWhiteSpace(pg.TableName) ? "." : $" ({pg.TableName})."))
                        : new("Enregistrement impossible", EchecEnregistrement.ReferenceManquante(pg.ConstraintName));
                case PostgresErrorCodes.UniqueViolation:
                    return new("Doublon", "Un enregistrement identique existe déjà"
                        + (string.IsNullOrWhiteSpace(pg.ConstraintName) ? "." : $" ({pg.ConstraintName})."));
                case PostgresErrorCodes.NotNullViolation:
                    return new("Enregistrement impossible", $"Le champ « {pg.ColumnName} » est obligatoire.");
            }
            if (EstRegleMetier(pg))
                return new("Opération refusée", string.IsNullOrWhiteSpace(pg.MessageText) ? pg.Message : pg.MessageText);
        }

        if (EstPanneTransitoire(ex))
            return new("Base de données indisponible",
                "La base de données ne répond pas pour le moment. Vérifiez la connexion au serveur puis réessayez.");

        return new("Erreur", ex.GetBaseException().Message);
    }

    /// <summary>Refus posé par la base elle-même : contrainte d'intégrité, déclencheur (RAISE), conflit d'écriture.</summary>
    public static bool IsBusinessRule(Exception ex)
    {
        if (ex is null) return false;
        if (Trouver<DbUpdateConcurrencyException>(ex) is not null) return true;
        var pg = Trouver<PostgresException>(ex);
        return pg is not null && EstRegleMetier(pg);
    }

    /// <summary>Panne passagère : serveur injoignable, délai dépassé, interblocage, arrêt du serveur.</summary>
    public static bool EstPanneTransitoire(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is TimeoutException) return true;
            if (e is PostgresException pg)
                return pg.IsTransient || pg.SqlState.StartsWith("08", StringComparison.Ordinal)
                       || pg.SqlState is PostgresErrorCodes.SerializationFailure or PostgresErrorCodes.DeadlockDetected
                           or PostgresErrorCodes.TooManyConnections or PostgresErrorCodes.AdminShutdown
                           or PostgresErrorCodes.CrashShutdown or PostgresErrorCodes.CannotConnectNow;
            if (e is NpgsqlException npg && npg.IsTransient) return true;
        }
        return false;
    }

    // Classe 23 (intégrité) et P0001 (RAISE EXCEPTION des déclencheurs).
    private static bool EstRegleMetier(PostgresException pg)
        => pg.SqlState.StartsWith("23", StringComparison.Ordinal) || pg.SqlState == PostgresErrorCodes.RaiseException;

    private static bool EstSuppression(Exception ex)
        => Trouver<DbUpdateException>(ex)?.Entries.Any(e => e.State == EntityState.Deleted) == true;

    private static TException? Trouver<TException>(Exception ex) where TException : Exception
    {
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is TException t) return t;
        return null;
    }
}
