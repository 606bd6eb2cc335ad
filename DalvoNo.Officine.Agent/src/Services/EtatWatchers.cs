using System.Text.Json;
using Microsoft.Extensions.Options;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Position de lecture de chaque veilleur. La clôture peut être différée
/// (sessions non soldées) : les sessions retenues sont donc mémorisées à part de la dernière
/// position <i>vue</i>, au-delà de laquelle les nouvelles sessions restent à parcourir.
/// </summary>
public class EtatWatchers
{
    /// <summary>Dernière session de caisse vue.</summary>
    public int DernierIdSessionVu { get; set; }

    /// <summary>Date du dernier digest traité — élimine les digests répétés.</summary>
    public DateOnly? DernierDigest { get; set; }

    /// <summary>Premier passage effectué : la première lecture établit une ligne de base, sans rejeu.</summary>
    public bool Initialise { get; set; }

    /// <summary>
    /// Set once the first bordereaux pass has established its baseline; until then existing
    /// bordereaux are recorded, not replayed.
    /// </summary>
    public bool BordereauxInitialise { get; set; }

    /// <summary>Dernier bord de <c>v_BordAmorceCS</c> vu.</summary>
    public long DernierIdBordAmorce { get; set; }

    /// <summary>Borne du dernier contrôle des candidats (UTC).</summary>
    public DateTime? DernierControleBordereauxUtc { get; set; }

    /// <summary>Code PS relevé au démarrage — un changement émet l'alerte.</summary>
    public string? CodePsConnu { get; set; }

    public bool JournauxInitialise { get; set; }

    public bool AvisCmInitialise { get; set; }

    public DateTime? DernierControleAvisCmUtc { get; set; }

    public bool NonImporteesInitialise { get; set; }

    public DateTime? DernierControleNonImporteesUtc { get; set; }

    public bool InstancesInitialise { get; set; }

    public int DernierIdInstanceVu { get; set; }

    /// <summary>IDs de session retenus par le différé, dans l'ordre chronologique de poussée.</summary>
    public List<int> IdsEnAttenteCloture { get; set; } = new();

    /// <summary>
    /// Starts at -1 so that the first reading, even a count of zero, differs from the stored value
    /// and is never mistaken for an earlier one.
    /// </summary>
    public int DernierNbRejets { get; set; } = -1;

    /// <summary>
    /// Bordereaux déjà traités. Clé <c>{NumBord}|{Centre}|{NbFactures}</c> : un bordereau dont
    /// le nombre de factures change après la première observation casse la clé et est renvoyé.
    /// </summary>
    public List<string> BordereauxTraites { get; set; } = new();

    /// <summary>Candidats bordereaux en observation.</summary>
    public List<BordereauCandidatMemo> BordereauxCandidats { get; set; } = new();

    /// <summary>Lignes du journal déjà signalées.</summary>
    public List<string> JournauxSignales { get; set; } = new();

    /// <summary>Décisions portail mémorisées par clé complète.</summary>
    public Dictionary<string, int> AvisCmDecisions { get; set; } = new();

    /// <summary>Numéros des bordereaux non imputés déjà signalés au portail.</summary>
    public List<string> NonImporteesSignalees { get; set; } = new();
}

/// <summary>Candidat bordereau : numéro, centre, nombre de factures observé à la première lecture.</summary>
public record BordereauCandidatMemo(string NumBord, string Centre, int NbFactures);

/// <summary>
/// Mémorise les positions de lecture par veilleur dans le volume des clés.
/// Lecture défensive : un fichier absent ou illisible vaut état vierge — jamais une exception au démarrage.
/// </summary>
public class EtatWatchersStore
{
    private readonly string chemin;
    private readonly ILogger<EtatWatchersStore> logger;

    public EtatWatchersStore(IOptions<AgentOptions> options, ILogger<EtatWatchersStore> logger)
    {
        this.logger = logger;
        // The state file sits in the same directory as the key file; if that path has no directory
        // part, the current directory is used.
        chemin = Path.Combine(Path.GetDirectoryName(options.Value.CheminCle) is { Length: > 0 } dossier ? dossier : ".", "watchers.json");
    }

    public EtatWatchers Lire()
    {
        try
        {
            // A file that deserializes to null, such as the literal null, also gives a fresh
            // state.
            if (File.Exists(chemin))
                return JsonSerializer.Deserialize<EtatWatchers>(File.ReadAllText(chemin), JsonOptions) ?? new EtatWatchers();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            logger.LogWarning(ex, "État des veilleurs illisible ({Chemin}) — réinitialisé.", chemin);
        }
        return new EtatWatchers();
    }

    public void Ecrire(EtatWatchers etat)
    {
        try
        {
            // The directory is created here because the key file's directory may not exist yet on
            // first write.
            Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
            // Writing to a temporary file first means a crash during the write leaves the previous
            // watchers.json intact, not a truncated one.
            var temporaire = chemin + ".tmp";
            File.WriteAllText(temporaire, JsonSerializer.Serialize(etat, JsonOptions));
            // The state is only replaced once the temporary file has been written in full.
            File.Move(temporaire, chemin, overwrite: true); // remplacement atomique
        }
        catch (IOException ex)
        {
            // Le risque est une notification en double au redémarrage — jamais une perte de donnée.
            logger.LogWarning(ex, "État des veilleurs non enregistré — risque de notification en double.");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
