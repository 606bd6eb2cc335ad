/*
 * Stores voice notes against an instance id with VoiceNoteRepository, then reads them back with
 * their durations, counts them per instance and deletes them. The second test follows the phone
 * capture path. A VoiceCaptureController drives a VoiceCaptureService that serves a page over
 * HTTPS on a free local port. A POST of WAV bytes raises AudioReceived, and the batch received is
 * saved and read back unchanged.
 */
using System.Net;
using System.Net.Sockets;
using DalvoNo.Core.VoiceCapture;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;

namespace Sales.Tests;

/// <summary>Voice notes recorded on an instance, kept in the media database.</summary>
[Collection(CollectionVentes.Nom)]
public class NotesVocalesTests(BaseDeVentes _)
{
    /// <summary>
    /// Builds a WAV of zero samples with a 44-byte header. Only the "RIFF" tag, the byte rate at
    /// offset 28 and the data size at offset 40 are filled in, and these are the header fields a
    /// duration can be computed from.
    /// </summary>
    private static byte[] Wav(int octetsParSeconde, int octetsDeDonnees)
    {
        var wav = new byte[44 + octetsDeDonnees];
        "RIFF"u8.ToArray().CopyTo(wav, 0);
        BitConverter.GetBytes(octetsParSeconde).CopyTo(wav, 28);
        BitConverter.GetBytes(octetsDeDonnees).CopyTo(wav, 40);
        return wav;
    }

    [Fact]
    public async Task Les_notes_d_une_instance_se_relisent_avec_leur_duree_puis_se_suppriment()
    {
        var repo = new VoiceNoteRepository();
        // Each test draws its instance ids from its own range (1–2 million here, 2–3 million
        // below), so neither test reads the other's notes.
        int instance = Random.Shared.Next(1_000_000, 2_000_000);

        await repo.SaveAsync(instance, [Wav(16000, 48000), Wav(0, 10)]);

        var resume = await repo.GetResumeBySortieAsync(instance);
        // Duration is data bytes ÷ bytes per second: 48000 ÷ 16000 = 3. The note with a byte rate
        // of 0 comes back as 0 seconds instead of failing.
        Assert.Equal([3, 0], resume.Select(r => r.DurationSeconds));
        // Counting over several instances returns counts keyed by instance id, and both notes are
        // counted under theirs.
        Assert.Equal(2, (await repo.CountBySortiesAsync([instance, instance + 1]))[instance]);

        // Deleting the 3-second note leaves exactly one note on the instance.
        await repo.DeleteAsync(resume[0].Id);
        Assert.Single(await repo.GetBySortieAsync(instance));
    }

    [Fact]
    public async Task Une_note_envoyee_du_telephone_arrive_telle_quelle_et_se_relit_sur_l_instance()
    {
        // Binding to port 0 makes the system pick a free port. The listener is stopped at once so
        // that the capture service can take that port.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        int port = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        // The dialog's capture: the controller over the service, the page served on HTTPS.
        using var controleur = new VoiceCaptureController(new VoiceCaptureService(port, "Note vocale", "Enregistrez."));
        var recu = new List<IReadOnlyList<byte[]>>();
        var arrivee = new TaskCompletionSource();
        // TrySetResult, rather than SetResult, keeps a second arrival from throwing.
        controleur.AudioReceived += (_, e) => { recu.Add(e.Recordings); arrivee.TrySetResult(); };
        await controleur.StartAsync();
        // The client accepts any server certificate, so the check does not depend on who issued
        // the service's certificate.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        }) { BaseAddress = new Uri($"https://127.0.0.1:{port}/") };

        // The served page contains the instruction text given to the service.
        Assert.Contains("Enregistrez.", await http.GetStringAsync(""));
        // An empty POST is answered with 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync("", new ByteArrayContent([]))).StatusCode);
        var wav = Wav(16000, 32000);
        Assert.True((await http.PostAsync("", new ByteArrayContent(wav))).IsSuccessStatusCode);
        // The test waits for AudioReceived for at most 10 seconds instead of hanging.
        await arrivee.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Saved as the dialog's handler saves them, then read back on the instance.
        int instance = Random.Shared.Next(2_000_000, 3_000_000);
        await new VoiceNoteRepository().SaveAsync(instance, Assert.Single(recu));
        var note = Assert.Single(await new VoiceNoteRepository().GetBySortieAsync(instance));
        Assert.Equal(wav, note.WavBytes);
        // 32000 data bytes ÷ 16000 bytes per second = 2 seconds.
        Assert.Equal(2, note.DurationSeconds);
    }
}
