/*
 * Serves the agent methods that correct a sale instance (a SortieVenteChifaSet flagged IsInstance)
 * and manage its voice notes. Each handler deserializes its JSON payload, checks the employee's
 * permission on the Instances resource, then does its work. The three writing methods (modify, add
 * note, delete note) hand their work as a delegate to the shared Idempotence service, keyed by
 * OperationId, method name and employee id; the two reads run directly. Listing, adding and
 * deleting notes all end in InstanceNotesVocalesHandler.ListeSansSonAsync, so they answer with the
 * note list without audio bytes, and audio is fetched separately by note id.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers
{
    /// <summary>
    /// <c>instance.modifier</c> — modifier une instance : les dates de signature/échéance, les motifs
    /// et drapeaux marqués par le pharmacien. Une instance déjà réglée ne se corrige plus.
    /// </summary>
    public class InstanceModifierHandler : IAgentHandler
    {
        /// <summary>
        /// A factory rather than a shared context: permission checks and ModifierAsync each open
        /// and dispose their own AppDbContext.
        /// </summary>
        private readonly Func<AppDbContext> dbFactory;
        private readonly Idempotence idempotence;

        public InstanceModifierHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
        {
            this.dbFactory = dbFactory;
            this.idempotence = idempotence;
        }

        public string Methode => "instance.modifier";

        private const string Ressource = "Instances";

        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            // A payload of the JSON literal null deserializes to null and becomes the
            // ArgumentException; a null PayloadJson becomes an empty string, which is not valid
            // JSON, so the serializer throws instead.
            InstanceModifierRequest demande = JsonSerializer.Deserialize<InstanceModifierRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour instance.modifier.");
            // The permission check sits outside the idempotent delegate, so it runs on every call,
            // including a repeated OperationId.
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Update", ct);

            // Read before the delegate runs: true returns the DTO as built, false sends it through
            // MasqueTotaux.SansTotaux.
            bool voitTotaux = await GardePermission.VoitTotauxSortiesAsync(dbFactory, requete.EmployeId, ct);
            return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
                async () =>
                {
                    InstanceJournalDto modifiee = await ModifierAsync(demande, requete.EmployeId, ct);
                    return voitTotaux ? modifiee : MasqueTotaux.SansTotaux(modifiee);
                }, ct);
        }

        private async Task<InstanceJournalDto> ModifierAsync(InstanceModifierRequest demande,
                                                             long? employeId, CancellationToken ct)
        {
            using System.IDisposable ambiance = AmbianceEmploye.Definir((int?)employeId);
            using AppDbContext db = dbFactory();
            // The IsInstance filter means a plain sale with the requested id also reports
            // instance_introuvable; Client and Employe are loaded only to build the display names
            // in the returned DTO.
            SortieVenteChifaSet instance = await db.Set<SortieVenteChifaSet>()
                .Include(s => s.ClientSet)
                .Include(s => s.EmployeSet)
                .FirstOrDefaultAsync(s => s.Id == demande.InstanceId && s.IsInstance, ct)
                ?? throw new ErreurMetierException("instance_introuvable",
                    "Cette instance n'existe plus — rechargez la liste.");
            // A settled instance is refused before any field is touched, so nothing is saved for
            // it.
            if (instance.IsInstanceReglee)
            {
                throw new ErreurMetierException("instance_reglee",
                    "Cette instance est déjà réglée — elle ne se corrige plus.");
            }

            // All seven fields are copied as sent, not merged, so the client must send current
            // values for the fields it leaves unchanged.
            instance.DatePrevueSignature = demande.DatePrevueSignature;
            instance.DateEcheance = demande.DateEcheance;
            instance.MotifsInstance = demande.MotifsInstance;
            instance.IsDepannage = demande.EstDepannage;
            instance.IsManqueCachetMedecin = demande.ManqueCachetMedecin;
            instance.IsManqueCachetHopital = demande.ManqueCachetHopital;
            instance.HasRature = demande.ARature;
            await db.SaveChangesAsync(ct);

            // Queried after saving, on the same context; true when any missing-product row points
            // at this sale.
            bool aManquant = await db.Set<ProduitsManquantsSet>().AnyAsync(p => p.SortieVenteId == instance.Id, ct);
            // Names are built as "Nom Prenom"; with no linked client or employee the name is null,
            // and NSS is null when there is no client.
            return new InstanceJournalDto(
                instance.Id,
                instance.Date,
                instance.ClientSet != null ? instance.ClientSet.Nom + " " + instance.ClientSet.Prenom : null,
                instance.ClientSet?.NSS,
                instance.EmployeSet != null ? instance.EmployeSet.Nom + " " + instance.EmployeSet.Prenom : null,
                instance.TotalNet,
                instance.TotalTrAssure,
                instance.DatePrevueSignature,
                instance.DateEcheance,
                instance.MotifsInstance,
                instance.IsDepannage,
                instance.IsManqueCachetMedecin,
                instance.IsManqueCachetHopital,
                instance.HasRature,
                instance.IsInstanceReglee,
                aManquant);
        }
    }

    /// <summary>
    /// Lot des notes vocales d'une instance (<c>instance.notesVocales</c>).
    /// Les octets audio sont exclus : on les charge à la lecture via
    /// <c>instance.noteVocaleAudio</c>.
    /// </summary>
    public class InstanceNotesVocalesHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;

        public InstanceNotesVocalesHandler(Func<AppDbContext> dbFactory)
        {
            this.dbFactory = dbFactory;
        }

        public string Methode => "instance.notesVocales";

        private const string Ressource = "Instances";

        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            NotesVocalesRequest demande = JsonSerializer.Deserialize<NotesVocalesRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour instance.notesVocales.");
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Read", ct);
            VoiceNoteRepository depot = new VoiceNoteRepository();
            // The permission check uses dbFactory; the repository is created without it.
            return await ListeSansSonAsync(depot, demande.InstanceId);
        }

        /// <summary>
        /// Liste des notes d'une instance, sans les octets audio (ajout, suppression).
        /// </summary>
        internal static async Task<NotesVocalesDto> ListeSansSonAsync(VoiceNoteRepository depot, int instanceId)
        {
            // The repository returns only id, creation time, duration in ms and width per note, so
            // no audio is read for a listing.
            System.Collections.Generic.List<(int id, DateTime creeLe, int longueurMs, int largeur)> resume =
                await depot.GetResumeBySortieAsync(instanceId);
            System.Collections.Generic.List<NoteVocaleDto> liste = new System.Collections.Generic.List<NoteVocaleDto>();
            // Notes keep the order the repository returns and are wrapped read-only in the DTO.
            liste.AddRange(resume.Select((n) => new NoteVocaleDto(n.id, n.creeLe, n.longueurMs, n.largeur)));
            return new NotesVocalesDto(liste.AsReadOnly());
        }
    }

    /// <summary>
    /// Audio d'une note vocale (<c>instance.noteVocaleAudio</c>), chargé à la demande.
    /// </summary>
    public class InstanceNoteVocaleAudioHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;

        public InstanceNoteVocaleAudioHandler(Func<AppDbContext> dbFactory)
        {
            this.dbFactory = dbFactory;
        }

        public string Methode => "instance.noteVocaleAudio";

        private const string Ressource = "Instances";

        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            NoteVocaleAudioRequest demande = JsonSerializer.Deserialize<NoteVocaleAudioRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour instance.noteVocaleAudio.");
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Read", ct);
            VoiceNoteRepository depot = new VoiceNoteRepository();
            // A missing note becomes note_introuvable rather than a null response.
            DalvoNo.Infrastructure.Media.InstanceVoiceNoteSet note = await depot.LoadAsync(demande.NoteId)
                ?? throw new ErreurMetierException("note_introuvable",
                    "Cette note vocale n'existe plus — rechargez l'instance.");
            // Null WavBytes is encoded as an empty array, so the client receives an empty base64
            // string.
            return new NoteVocaleAudioDto(note.Id, Convert.ToBase64String(note.WavBytes ?? Array.Empty<byte>()));
        }
    }

    /// <summary>
    /// Ajout d'une note vocale à une instance (<c>instance.noteVocaleAjouter</c>). Le son est reçu
    /// en base64 dans la charge utile JSON et doit être au format WAV.
    /// </summary>
    public class InstanceNoteVocaleAjouterHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;
        private readonly Idempotence idempotence;

        public InstanceNoteVocaleAjouterHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
        {
            this.dbFactory = dbFactory;
            this.idempotence = idempotence;
        }

        public string Methode => "instance.noteVocaleAjouter";

        private const string Ressource = "Instances";

        /// <summary>Plafond d'une note reçue en charge utile.</summary>
        private const int MaxOctets = 10 * 1024 * 1024;

        /// <summary>
        /// Checks run in a fixed order (decode, empty, size, header), so the first failure decides
        /// the error code.
        /// </summary>
        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            NoteVocaleAjouterRequest demande = JsonSerializer.Deserialize<NoteVocaleAjouterRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour instance.noteVocaleAjouter.");
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Update", ct);

            byte[] wav;
            try
            {
                // A null Base64Wav becomes "", which decodes to zero bytes and is reported as
                // note_vide, not note_illisible.
                wav = Convert.FromBase64String(demande.Base64Wav ?? "");
            }
            catch (FormatException)
            {
                throw new ErreurMetierException("note_illisible", "L'enregistrement n'a pas pu être lu.");
            }
            if (wav.Length == 0)
            {
                throw new ErreurMetierException("note_vide", "L'enregistrement est vide.");
            }
            // With MaxOctets at 10 × 1024 × 1024 = 10,485,760, a note of exactly that size passes
            // and one byte more throws; the message shows 10 Mo.
            if (wav.Length > MaxOctets)
            {
                throw new ErreurMetierException("note_trop_longue", $"Une note vocale doit peser moins de {MaxOctets / 1024 / 1024} Mo.");
            }
            if (!EstWav(wav))
            {
                throw new ErreurMetierException("format_non_supporte", "L'enregistrement doit être au format WAV pour être lisible au poste.");
            }

            // Validation runs before the idempotent block; the decoded wav is captured by the
            // delegate.
            return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
                () => AjouterAsync(demande.InstanceId, wav, ct), ct);
        }

        private static async Task<NotesVocalesDto> AjouterAsync(int instanceId, byte[] wav, CancellationToken ct)
        {
            VoiceNoteRepository depot = new VoiceNoteRepository();
            // SaveAsync takes a list of notes, so the single note is wrapped in a one-element
            // list.
            System.Collections.Generic.List<byte[]> notes = new System.Collections.Generic.List<byte[]> { wav };
            await depot.SaveAsync(instanceId, notes);
            // Answers with the refreshed list of the same instance, audio excluded.
            return await InstanceNotesVocalesHandler.ListeSansSonAsync(depot, instanceId);
        }

        /// <summary>RIFF … WAVE, l'en-tête minimal d'un enregistrement lisible au poste.</summary>
        private static bool EstWav(byte[] octets)
        {
            // The length test keeps indexes 0 to 11 in range; only the "RIFF" and "WAVE" tags are
            // compared, and bytes 4–7 of the RIFF header (the chunk size) are not checked.
            return octets.Length >= 12
                && octets[0] == (byte)'R' && octets[1] == (byte)'I' && octets[2] == (byte)'F' && octets[3] == (byte)'F'
                && octets[8] == (byte)'W' && octets[9] == (byte)'A' && octets[10] == (byte)'V' && octets[11] == (byte)'E';
        }
    }

    /// <summary>
    /// Suppression d'une note vocale du mobile (<c>instance.noteVocaleSupprimer</c>).
    /// </summary>
    public class InstanceNoteVocaleSupprimerHandler : IAgentHandler
    {
        private readonly Func<AppDbContext> dbFactory;
        private readonly Idempotence idempotence;

        public InstanceNoteVocaleSupprimerHandler(Func<AppDbContext> dbFactory, Idempotence idempotence)
        {
            this.dbFactory = dbFactory;
            this.idempotence = idempotence;
        }

        public string Methode => "instance.noteVocaleSupprimer";

        private const string Ressource = "Instances";

        public async Task<object> ExecuterAsync(AgentRequest requete, CancellationToken ct)
        {
            NoteVocaleSupprimerRequest demande = JsonSerializer.Deserialize<NoteVocaleSupprimerRequest>(requete.PayloadJson ?? "", WireJson.Options)
                ?? throw new ArgumentException("Charge utile absente pour instance.noteVocaleSupprimer.");
            // Deleting asks for the Delete right, where adding a note asks for Update.
            await GardePermission.ExigerAsync(dbFactory, requete.EmployeId, Ressource, "Delete", ct);

            return await idempotence.ExecuterUneFoisAsync(requete.OperationId, Methode, (int?)requete.EmployeId,
                () => SupprimerAsync(demande.NoteId, ct), ct);
        }

        private static async Task<NotesVocalesDto> SupprimerAsync(int noteId, CancellationToken ct)
        {
            VoiceNoteRepository depot = new VoiceNoteRepository();
            // The note is loaded first because its instance id is needed to rebuild the list after
            // it is deleted.
            DalvoNo.Infrastructure.Media.InstanceVoiceNoteSet note = await depot.LoadAsync(noteId)
                ?? throw new ErreurMetierException("note_introuvable",
                    "Cette note vocale n'existe plus — rechargez l'instance.");
            int instanceId = note.SortieVenteChifaId;
            // Once deleted, the note is no longer readable, which is why instanceId was read
            // before this call.
            await depot.DeleteAsync(noteId);
            return await InstanceNotesVocalesHandler.ListeSansSonAsync(depot, instanceId);
        }
    }
}
