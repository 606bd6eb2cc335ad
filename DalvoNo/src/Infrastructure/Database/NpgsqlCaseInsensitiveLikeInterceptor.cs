using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace DalvoNo.Infrastructure.Database;

// Réécrit à l'exécution les LIKE des commandes en ILIKE : les recherches deviennent
// insensibles à la casse sous PostgreSQL.
public sealed class NpgsqlCaseInsensitiveLikeInterceptor : DbCommandInterceptor
{
    // Mot LIKE isolé : ni précédé d'un caractère de mot ni d'un guillemet, et suivi d'un blanc.
    private static readonly Regex LikeKeyword = new(
        @"(?<![\w""])LIKE(?=\s)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Contrôle AVANT toute modification de texte : un SQL sans LIKE ne paie que le test linéaire,
    // le moteur de regex ne démarre jamais.
    private static void Rewrite(DbCommand command)
    {
        var sql = command.CommandText;
        // The check is a case-insensitive substring, so it also passes on words like "UNLIKE" or
        // on LIKE inside a literal; the regex then decides what actually changes.
        if (sql.IndexOf("LIKE", StringComparison.OrdinalIgnoreCase) < 0) return;
        // An existing ILIKE is left alone because its LIKE is preceded by the word character I.
        command.CommandText = LikeKeyword.Replace(sql, "ILIKE");
    }

    public override InterceptionResult<DbDataReader> ReaderExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        // Only reader and scalar commands are rewritten; commands run through NonQuery keep their
        // LIKE unchanged.
        Rewrite(command);
        return base.ReaderExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
        DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command);
        return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
    }

    public override InterceptionResult<object> ScalarExecuting(
        DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
    {
        Rewrite(command);
        return base.ScalarExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
        DbCommand command, CommandEventData eventData,
        InterceptionResult<object> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command);
        return base.ScalarExecutingAsync(command, eventData, result, cancellationToken);
    }
}
