using System.IO;
using System.Text.Json;

namespace DalvoNo.Infrastructure.Database.HorsSite;

/// <summary>
/// State of the off-site copies, kept as a small JSON file in the backup folder: the last attempt
/// and its outcome, and the date of the last copy uploaded, overall and per database.
/// </summary>
public sealed class EtatHorsSite
{
    /// <summary>Name of the state file inside the backup folder.</summary>
    public const string NomFichier = "hors-site.json";

    public DateTime? DernierEssaiLe { get; set; }
    public bool DernierEssaiReussi { get; set; }
    public string? DernierMessage { get; set; }
    public DateTime? DerniereCopieLe { get; set; }
    public Dictionary<string, DateTime> ParBase { get; set; } = new();

    /// <summary>The state saved in <paramref name="dossier"/>, or null when there is none (or it cannot be read).</summary>
    public static EtatHorsSite? Lire(string dossier)
    {
        try
        {
            var chemin = Path.Combine(dossier, NomFichier);
            return File.Exists(chemin) ? JsonSerializer.Deserialize<EtatHorsSite>(File.ReadAllText(chemin)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Ecrire(string dossier)
    {
        Directory.CreateDirectory(dossier);
        File.WriteAllText(Path.Combine(dossier, NomFichier), JsonSerializer.Serialize(this));
    }
}
