using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Setup;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Produit une connexion EF vers la base CHIFA_OFFICINE.
/// Chaîne : agent.json <c>Agent:ChifaDbConnection</c> → <c>ResolveSansSecret</c>
/// du profil courant → connection.json d'un autre profil → repli <c>localhost</c>
/// (avec avertissement).
/// </summary>
public class ChifaDbFactory
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<ChifaDbFactory> _logger;

    // Résolue au premier appel puis conservée, sauf en cas de repli localhost
    // (re-résolue alors au prochain appel).
    private string? _connexionCache;

    /// <summary>
    /// Holds no connection of its own: each call to Creer builds a fresh context, so callers own
    /// and dispose what they receive.
    /// </summary>
    public ChifaDbFactory(IConfiguration configuration, ILogger<ChifaDbFactory> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public ChifaOfficineContext Creer()
    {
        // An empty or whitespace cached value counts as unresolved and triggers a new resolution.
        var connexion = _connexionCache;
        if (string.IsNullOrWhiteSpace(connexion))
        {
            connexion = Resoudre(out var estRepli);
            // A localhost fallback is deliberately left out of the cache so that a profile
            // configured later is picked up on the next call without restarting the agent.
            if (!estRepli) _connexionCache = connexion;
        }

        // Le secret est appliqué à chaque appel, hors cache.
        connexion = ChifaConnection.AppliquerSecret(connexion);
        var options = new DbContextOptionsBuilder<ChifaOfficineContext>()
            .UseNpgsql(connexion)
            .Options;
        return new ChifaOfficineContext(options);
    }

    /// <summary>
    /// Sources are tried in a fixed order and the first non-blank one wins; estRepli is true only
    /// when none of them produced a value.
    /// </summary>
    private string Resoudre(out bool estRepli)
    {
        estRepli = false;

        // 1) Surcharge explicite dans agent.json.
        var surcharge = _configuration["Agent:ChifaDbConnection"];
        if (!string.IsNullOrWhiteSpace(surcharge))
        {
            _logger.LogInformation("CHIFA : connexion via agent.json (Agent:ChifaDbConnection).");
            return surcharge;
        }

        // 2) Connexion du profil courant (sans secret).
        var connexionProfil = ChifaConnection.ResolveSansSecret(SettingsService.Load());
        if (!string.IsNullOrWhiteSpace(connexionProfil))
        {
            _logger.LogInformation("CHIFA : serveur hérité du profil courant.");
            return connexionProfil;
        }

        // 3) connection.json d'un autre profil utilisateur (l'agent peut tourner
        //    sous un compte système sans profil).
        var profilSource = null as string;
        var serveurProfil = ResoudreDepuisProfilsUtilisateurs(out profilSource);
        if (!string.IsNullOrWhiteSpace(serveurProfil))
        {
            _logger.LogInformation("CHIFA : serveur hérité du profil « {Profil} ».", profilSource);
            return serveurProfil;
        }

        // 4) Rien trouvé : repli localhost, non mis en cache.
        estRepli = true;
        _logger.LogWarning(
            "CHIFA : aucun serveur configuré dans les profils — repli sur localhost. " +
            "Si la base CHIFA est sur un autre PC, réglez « Agent:ChifaDbConnection » dans " +
            "agent.json (ex. Server=192.168.x.x;Database=CHIFA_OFFICINE;Username=pharm;).");
        return ChifaConnection.BuildFromServerSansSecret("localhost");
    }

    /// <summary>
    /// Cherche, tous profils confondus, un connection.json portant une connexion
    /// CHIFA. Retourne la chaîne de connexion et le nom du profil source.
    /// </summary>
    private static string? ResoudreDepuisProfilsUtilisateurs(out string? profil)
    {
        profil = null;
        try
        {
            // When SystemDrive is unset, C: is assumed, giving a root such as "C:\Users".
            var base_ = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            var usersRoot = Path.Combine(base_ + Path.DirectorySeparatorChar, "Users");
            if (!Directory.Exists(usersRoot)) return null;

            var candidats = Directory.EnumerateDirectories(usersRoot)
                .Select(dossier => (Profil: Path.GetFileName(dossier), Chemin: Path.Combine(dossier,
                    "AppData", "Roaming", "DalvoNo", "connection.json")))
                .Where(c => File.Exists(c.Chemin))
                .OrderByDescending(c => File.GetLastWriteTimeUtc(c.Chemin));

            foreach (var (nom, chemin) in candidats)
            {
                // A file that is unreadable or not valid JSON is skipped and the next profile is
                // tried rather than aborting the search.
                try
                {
                    var settings = JsonSerializer.Deserialize<ApplicationSettings>(File.ReadAllText(chemin));
                    var conn = settings is null ? null : ChifaConnection.ResolveSansSecret(settings);
                    if (!string.IsNullOrWhiteSpace(conn))
                    {
                        profil = nom;
                        return conn;
                    }
                }
                catch { }
            }
        }
        catch { }
        return null;
    }
}
