using System.IO;
using System.Text.Json;
using DalvoNo.Models;

namespace DalvoNo.Infrastructure.Protection;

/// <summary>
/// Réglages protégés (copie des réglages de sauvegarde que lit le worker), dans un dossier de
/// %ProgramData% réservé aux administrateurs.
/// </summary>
public static class ReglagesProteges
{
    public static string Dossier { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvoNo", "protege");

    /// <summary>Copie protégée des réglages de sauvegarde ; <c>null</c> si absente ou illisible.</summary>
    public static BackupSettings? LireReglages()
    {
        var chemin = Path.Combine(Dossier, "reglages.json");
        try { return File.Exists(chemin) ? JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(chemin)) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Dernier constat de l'auto-protection du worker de sauvegarde.</summary>
    public sealed class EtatAutoProtection
    {
        public DateTime Le { get; set; }
        public bool Protege { get; set; }
        public string? Exe { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>État de l'auto-protection ; <c>null</c> si absent ou illisible.</summary>
    public static EtatAutoProtection? LireEtat() => Lire<EtatAutoProtection>("etat.json");

    /// <summary>Vrai si la copie protégée existe et diffère des réglages de l'utilisateur : un processus élevé doit la reprendre.</summary>
    public static bool EnAttente(BackupSettings reglages) =>
        LireReglages() is { } protege && JsonSerializer.Serialize(protege) != JsonSerializer.Serialize(reglages);

    public sealed class ConfigServices
    {
        public string? Source { get; set; }
        public bool ProtegerPostgres { get; set; }
        public bool ProtegerServices { get; set; }
    }

    public sealed class EtatService
    {
        public bool Protege { get; set; }
        public string? Exe { get; set; }
    }

    /// <summary>Dernier constat de la protection des services.</summary>
    public sealed class EtatServices
    {
        public DateTime Le { get; set; }
        public EtatService? Agent { get; set; }
        public EtatService? Statistiques { get; set; }
        public EtatService? Postgres { get; set; }
        public string? Message { get; set; }
        public string? MessagePostgres { get; set; }
    }

    /// <summary>Installation du worker de sauvegarde : source enregistrée et serveur PostgreSQL qu'il sauvegarde.</summary>
    public sealed class ConfigWorker
    {
        public string? Source { get; set; }
        public string? PgBin { get; set; }
        public string? PgData { get; set; }
        public int? PgPort { get; set; }
    }

    public static ConfigWorker? LireWorker() => Lire<ConfigWorker>("worker.json");
    public static void EcrireConfig(ConfigWorker config) => Ecrire("worker.json", config);
    public static void EcrireReglages(BackupSettings reglages) => Ecrire("reglages.json", reglages);
    public static void EcrireEtat(EtatAutoProtection etat) => Ecrire("etat.json", etat);

    public static ConfigServices? LireServices() => Lire<ConfigServices>("services.json");
    public static void EcrireServices(ConfigServices config) => Ecrire("services.json", config);
    public static EtatServices? LireEtatServices() => Lire<EtatServices>("etat-services.json");
    public static void EcrireEtatServices(EtatServices etat) => Ecrire("etat-services.json", etat);

    private static void Ecrire<T>(string nom, T valeur)
    {
        Directory.CreateDirectory(Dossier);
        File.WriteAllText(Path.Combine(Dossier, nom), JsonSerializer.Serialize(valeur));
    }

    private static T? Lire<T>(string nom) where T : class
    {
        var chemin = Path.Combine(Dossier, nom);
        try { return File.Exists(chemin) ? JsonSerializer.Deserialize<T>(File.ReadAllText(chemin)) : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }
}
