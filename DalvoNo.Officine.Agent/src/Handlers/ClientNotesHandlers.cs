using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Modules.Clients.Notes;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// <c>client.notes</c> — lecture des notes et des messages vocaux d'un
/// client. L'audio reste hors de cette lecture (<c>client.noteVocaleAudio</c>),
/// déplié à la demande.
///
/// L'ajout d'une note est signé de l'employé à l'origine de la demande ; à
/// défaut, il prend la signature d'administrateur.
/// </summary>
internal static class ClientNotes
{
    public const string Ressource = "Clients";
    public const int MaxOctetsVocal = 10 * 1024 * 1024;

    public static ClientNotesRepository Depot(Func<AppDbContext> dbFactory) => new(dbFactory);

    public static T Lire<T>(AgentRequest requete, string methode) =>
        JsonSerializer.Deserialize<T>(requete.PayloadJson ?? "", WireJson.Options)
        ?? throw new ArgumentException($"Charge utile absente pour {methode}.");

    /// <summary>Relit le carnet du client — l'état reçu dépouillé de l'audio.</summary>
    public static async Task<ClientNotesDto> RelireAsync(Func<AppDbContext> dbFactory, int clientId)
    {
        var depot = Depot(dbFactory);
        // A missing client is reported as a business error with its own code rather than an empty
        // notebook, so the phone can tell "deleted or merged" apart from "no notes yet".
        var nom = await depot.GetNomClientAsync(clientId)
            ?? throw new ErreurMetierException(
                "client_introuvable", "Ce client n'existe plus — il a pu être fusionné ou supprimé au poste.");

        var ecrites = await depot.GetNotesAsync(clientId);
        var vocales = await depot.GetNotesVocalesSansSonAsync(clientId);

        return new ClientNotesDto(
            clientId,
            nom,
            [.. ecrites.Select(n => new ClientNoteDto(n.Id, n.Texte, n.CreeLe, n.Auteur))],
            [.. vocales.Select(v => new NoteVocaleDto(v.Item1, v.Item2, v.Item3, v.Item4))]);
    }

    /// <summary>
    /// Qui signe une note partie d'ici : l'employé de la demande, s'il est
    /// connu ; sinon la signature d'administrateur.
    /// </summary>
    public static async Task<string> AuteurAsync(
        Func<AppDbContext> dbFactory, long? employeId, CancellationToken ct)
    {
        // Null, zero and negative ids all skip the lookup and fall through to the administrator
        // signature.
        if (employeId is > 0)
        {
            await using var db = dbFactory();
            // The narrowing cast assumes employee ids fit in an int; a larger long would wrap
            // silently rather than throw.
            var id = (int)employeId.Value;
            var employe = await db.Set<EmployeSet>()
                .AsNoTracking()
                .Where(x => x.Id == id)
                .Select(x => new { x.Nom, x.Prenom })
                .FirstOrDefaultAsync(ct);

            if (employe is not null)
                return $"{employe.Nom} {employe.Prenom}".Trim() + " (à distance)";
        }

        return "Administrateur (à distance)";
    }
}

/// <summary>
/// <c>client.notes</c> — lecture seule : le carnet du client, notes et vocaux.
/// L'audio n'est pas livré (<c>client.noteVocaleAudio</c>).
/// </summary>
public class ClientNotesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ClientNotesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "client.notes";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNotesRequest>(requete, Methode);
        // The payload is parsed before the permission check, so a malformed request fails on its
        // content even for an employee without Read rights.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Read", ct);

        return await ClientNotes.RelireAsync(_dbFactory, demande.ClientId);
    }
}

/// <summary>
/// <c>client.noteVocaleAudio</c> — un vocal, l'audio déplié à la demande.
/// Lecture seule, donc consultation (<c>Read</c>), comme la fiche.
/// </summary>
public class ClientNoteVocaleAudioHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public ClientNoteVocaleAudioHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "client.noteVocaleAudio";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNoteVocaleAudioRequest>(requete, Methode);
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Read", ct);

        var note = await ClientNotes.Depot(_dbFactory).LoadNoteVocaleAsync(demande.NoteId)
            ?? throw new ErreurMetierException(
                "note_introuvable", "Cette note vocale n'existe plus — rechargez le client.");

        // A note whose audio column is null is returned with an empty base64 string rather than as
        // an error.
        return new NoteVocaleAudioDto(note.Id, Convert.ToBase64String(note.WavBytes ?? []));
    }
}

/// <summary>
/// <c>client.noteAjouter</c> — une note écrite, signée de son auteur.
///
/// Idempotente (cf. <see cref="Idempotence"/>) : l'action est opératoire, et un
/// réessai ne doit pas l'écrire deux fois.
/// </summary>
public class ClientNoteAjouterHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public ClientNoteAjouterHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "client.noteAjouter";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNoteAjouterRequest>(requete, Methode);
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Update", ct);

        // Validation runs before the idempotent block, so a rejected empty note records no
        // operation and a corrected resend under the same id still runs.
        if (string.IsNullOrWhiteSpace(demande.Texte))
            throw new ErreurMetierException("note_vide", "La note est vide.");

        return await _idempotence.ExecuterUneFoisAsync<ClientNotesDto>(
            requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
            {
                // Reading first makes an unknown client fail inside the once-only block, and the
                // write then uses the client id confirmed by that read.
                var avant = await ClientNotes.RelireAsync(_dbFactory, demande.ClientId);
                // The author is looked up inside the block, so a replayed operation does not look
                // up the signature again.
                var auteur = await ClientNotes.AuteurAsync(_dbFactory, requete.EmployeId, ct);

                await ClientNotes.Depot(_dbFactory).AjouterNoteAsync(avant.ClientId, demande.Texte, auteur);

                // The response is the notebook after the write, so the phone replaces its copy
                // rather than merging the new note itself.
                return await ClientNotes.RelireAsync(_dbFactory, demande.ClientId);
            }, ct);
    }
}

/// <summary>
/// <c>client.noteSupprimer</c> — retire une note écrite.
/// Idempotente : la suppression qui revient ne trouve plus rien à retirer.
/// </summary>
public class ClientNoteSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public ClientNoteSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "client.noteSupprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNoteSupprimerRequest>(requete, Methode);
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Update", ct);

        return await _idempotence.ExecuterUneFoisAsync<ClientNotesDto>(
            requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
            {
                // A null result means no note had that id; outside the idempotence record, for
                // example with a new operation id, deleting an already deleted note gives
                // note_introuvable rather than success.
                var clientId = await ClientNotes.Depot(_dbFactory).SupprimerNoteAsync(demande.NoteId)
                    ?? throw new ErreurMetierException(
                        "note_introuvable", "Cette note n'existe plus — rechargez le client.");

                return await ClientNotes.RelireAsync(_dbFactory, clientId);
            }, ct);
    }
}

/// <summary>
/// <c>client.noteVocaleAjouter</c> — un message vocal depuis le téléphone,
/// WAV en base64.
///
/// Le format est vérifié ici : il faut un WAV que le poste pourra jouer,
/// de 10 Mo au plus.
///
/// Idempotente : l'envoi peut se rejouer sans risquer un second vocal.
/// </summary>
public class ClientNoteVocaleAjouterHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public ClientNoteVocaleAjouterHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "client.noteVocaleAjouter";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNoteVocaleAjouterRequest>(requete, Methode);
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Update", ct);

        byte[] wav;
        try
        {
            // A null payload becomes an empty string, which decodes to zero bytes and then fails
            // as note_vide; only badly formed base64 gives note_illisible.
            wav = Convert.FromBase64String(demande.Base64Wav ?? "");
        }
        catch (FormatException)
        {
            throw new ErreurMetierException("note_illisible", "L'enregistrement n'a pas pu être lu.");
        }

        // 44 bytes is treated as the smallest recording with sound, so a file of that size or less
        // is refused as empty even if its header is valid.
        if (wav.Length <= WavVide)
            throw new ErreurMetierException("note_vide", "L'enregistrement est vide.");

        // The limit is 10 × 1024 × 1024 = 10 485 760 bytes, checked on the decoded bytes; the
        // base64 text is about a third larger.
        if (wav.Length > TailleMaxVocal)
            throw new ErreurMetierException(
                "note_trop_longue", $"Une note vocale doit peser moins de {TailleMaxVocal / (1024 * 1024)} Mo.");

        // The header is checked only after the size checks, and every check runs before the
        // once-only block, so a refused upload leaves no idempotence record.
        if (!EstWav(wav))
            throw new ErreurMetierException("format_non_supporte", "L'enregistrement doit être au format WAV pour être lisible au poste.");

        return await _idempotence.ExecuterUneFoisAsync<ClientNotesDto>(
            requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
            {
                var avant = await ClientNotes.RelireAsync(_dbFactory, demande.ClientId);
                // The repository takes a list, so the single recording is wrapped in a one-item
                // array.
                await ClientNotes.Depot(_dbFactory).AjouterNotesVocalesAsync(avant.ClientId, [wav]);

                return await ClientNotes.RelireAsync(_dbFactory, demande.ClientId);
            }, ct);
    }

    /// <summary>
    /// Un WAV porte l'en-tête RIFF/WAVE.
    /// </summary>
    private static bool EstWav(byte[] octets) =>
        octets.Length >= EnTeteWav
        && octets[0] == 'R' && octets[1] == 'I' && octets[2] == 'F' && octets[3] == 'F'
        && octets[8] == 'W' && octets[9] == 'A' && octets[10] == 'V' && octets[11] == 'E';

    /// <summary>
    /// Same value as ClientNotes.MaxOctetsVocal; the two must be changed together.
    /// </summary>
    private const int TailleMaxVocal = 10 * 1024 * 1024;
    private const int EnTeteWav = 12;
    private const int WavVide = 44;
}

/// <summary>
/// <c>client.noteVocaleSupprimer</c> — retire un message vocal.
/// Idempotente : un vocal déjà retiré ne trouve rien à retirer.
/// </summary>
public class ClientNoteVocaleSupprimerHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Idempotence _idempotence;

    public ClientNoteVocaleSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
    {
        _dbFactory = dbFactory;
        _idempotence = idempotence;
    }

    public string Methode => "client.noteVocaleSupprimer";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var demande = ClientNotes.Lire<ClientNoteVocaleSupprimerRequest>(requete, Methode);
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, ClientNotes.Ressource, "Update", ct);

        return await _idempotence.ExecuterUneFoisAsync<ClientNotesDto>(
            requete.OperationId, Methode, (int?)requete.EmployeId, async () =>
            {
                var clientId = await ClientNotes.Depot(_dbFactory).SupprimerNoteVocaleAsync(demande.NoteId)
                    ?? throw new ErreurMetierException(
                        "note_introuvable", "Cette note vocale n'existe plus — rechargez le client.");

                return await ClientNotes.RelireAsync(_dbFactory, clientId);
            }, ct);
    }
}
