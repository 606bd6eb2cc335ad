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
}
