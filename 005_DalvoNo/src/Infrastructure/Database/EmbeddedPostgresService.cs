namespace DalvoNo.Infrastructure.Database;

/// <summary>Serveur PostgreSQL local du poste serveur.</summary>
public class EmbeddedPostgresService
{
    /// <summary>Dossier des données du cluster local (PGDATA) ; <c>null</c> s'il n'est pas connu.</summary>
    public string? DataDir { get; } = Environment.GetEnvironmentVariable("PGDATA");
}
