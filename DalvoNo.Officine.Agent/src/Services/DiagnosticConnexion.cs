using System.Net.Sockets;
using Npgsql;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Classe un échec de connexion PostgreSQL pour distinguer :
/// « serveur introuvable / injoignable / base absente / mot de passe refusé » (affichage clair,
/// sans flot de trace) des vraies erreurs.</summary>
public static class DiagnosticConnexion
{
    public static bool EstConnexionImpossible(Exception ex)
    {
        // Walks the chain of inner exceptions. The first PostgreSQL error found settles the
        // answer, even if an outer exception was something else.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is PostgresException pg)
            {
                // SQLSTATE class 28 covers authorization failures such as a refused password.
                // 3D000 is a missing database, 57P01 to 57P03 a server that is shutting down or
                // not accepting connections.
                return pg.SqlState.StartsWith("28", StringComparison.Ordinal)   // échec d'authentification
                    || pg.SqlState is "3D000" or "57P01" or "57P02" or "57P03"; // base inexistante, arrêt du serveur
            }
            // Must come after the PostgresException check, because PostgresException is itself an
            // NpgsqlException. Any other Npgsql error is treated as a failure to connect.
            if (cur is NpgsqlException or SocketException or TimeoutException)
            {
                return true;
            }
        }
        // Anything else is a real error and keeps its full trace.
        return false;
    }
}
