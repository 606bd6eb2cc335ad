/*
 * Produces the Npgsql connection string for the CHIFA Officine PostgreSQL database. A full string
 * from the settings takes priority. Otherwise one is built from the server name with fixed
 * database and user names, and a host name is resolved to an IPv4 address. The "SansSecret"
 * variants return the string without a password. The others pass it through AppliquerSecret, which
 * adds the stored CHIFA password unless the string already has one.
 */
using System.Net;
using System.Net.Sockets;
using Npgsql;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA.Services;

/// <summary>
/// Détermine la chaîne de connexion de la base CHIFA Officine.
/// Source prioritaire : ApplicationSettings.ChifaDbConnection.
/// Fallback : construction depuis ChifaServerName.
/// </summary>
public static class ChifaConnection
{
    public const string DefaultDatabase = "CHIFA_OFFICINE";
    public const string DefaultUsername = "pharm";

    /// <summary>
    /// Construit la chaîne depuis le nom du serveur, puis y pose le mot de passe
    /// via la propriété Password= de Npgsql.
    /// </summary>
    public static string? BuildFromServer(string? server)
    {
        return AppliquerSecret(BuildFromServerSansSecret(server));
    }

    public static string? BuildFromServerSansSecret(string? server)
    {
        server = server?.Trim();
        if (string.IsNullOrEmpty(server)) return null;
        // The host name is resolved once, when the string is built, so the string holds an address
        // rather than the name.
        var ip = ResolveIPv4OrOriginal(server);
        return $"Server={ip};Database={DefaultDatabase};Username={DefaultUsername};";
    }

    /// <summary>Pose le mot de passe du coffre CHIFA dans la chaîne. Une chaîne qui contient déjà
    /// un mot de passe est rendue telle quelle.</summary>
    public static string? AppliquerSecret(string? connectionString)
        => AppliquerSecret(connectionString, DalvoNo.Modules.CHIFA.Securite.ChifaSecretStore.MotDePasse);

    /// <summary>Variante explicite : secret injecté via la propriété Password= Npgsql. Une chaîne
    /// qui contient déjà un mot de passe est rendue telle quelle ; secret absent ou chaîne illisible →
    /// chaîne inchangée.</summary>
    public static string? AppliquerSecret(string? connectionString, string? motDePasse)
    {
        // A blank string, or an empty secret, returns the input unchanged, so an empty password is
        // never written.
        if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrEmpty(motDePasse))
            return connectionString;
        try
        {
            // When a password is added, the result is the builder's serialised form rather than
            // the original text; a string that already has a password comes back unchanged.
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            if (!string.IsNullOrEmpty(builder.Password)) return connectionString; // mot de passe déjà présent
            builder.Password = motDePasse;
            return builder.ConnectionString;
        }
        catch (ArgumentException)
        {
            // A string the builder cannot parse is returned as is, with no password.
            return connectionString;
        }
    }

    /// <summary>
    /// Résout la chaîne de connexion CHIFA Officine.
    /// </summary>
    public static string? Resolve(ApplicationSettings? settings) => AppliquerSecret(ResolveSansSecret(settings));

    public static string? ResolveSansSecret(ApplicationSettings? settings)
    {
        if (settings == null) return null;

        // A stored full connection string wins even when a server name is also set.
        if (!string.IsNullOrWhiteSpace(settings.ChifaDbConnection))
            return settings.ChifaDbConnection;

        return BuildFromServerSansSecret(settings.ChifaServerName);
    }

    private static string ResolveIPv4OrOriginal(string server)
    {
        // IP literals, IPv4 or IPv6, are kept as typed with no DNS lookup.
        if (System.Net.IPAddress.TryParse(server, out _))
            return server;

        try
        {
            // Only the first IPv4 address is used; a name that resolves only to IPv6, or whose
            // lookup fails, is returned as typed.
            var firstIp = Dns.GetHostAddresses(server)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (firstIp is not null)
                return firstIp.ToString();
        }
        catch
        {
            // DNS fail: on conserve la valeur stockée.
        }

        return server;
    }
}
