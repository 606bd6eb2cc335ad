using System.IO;
using NAudio.Wave;

namespace DalvoNo.Modules.Clients.Notes;

/// <summary>
/// Capture au micro de CE PC, en WAV PCM 16 kHz mono.
/// En mémoire jusqu'à l'arrêt : à 16 kHz / 16 bits / mono, une minute ne fait « que » 1,9 Mo,
/// et les notes font l'objet d'une durée maximale.
/// </summary>
public sealed class MicroEnregistreur : IDisposable
{
    private const int Frequence = 16_000;
    private const short Bits = 16;
    private const short Canaux = 1;

    /// <summary>Durée maximale d'une note (trois minutes).</summary>
    public static readonly TimeSpan DureeMax = TimeSpan.FromMinutes(3);

    private WaveInEvent? _entree;
    private MemoryStream? _pcm;
    private Action<byte[]>? _surFin;

    /// <summary>Faux sur un poste sans micro, ou si le pilote audio échoue.</summary>
    public static bool MicroDisponible
    {
        get
        {
            try
            {
                return WaveInEvent.DeviceCount > 0;
            }
            catch
            {
                // Pilote qui bogue : on considère le micro absent plutôt que de planter.
                return false;
            }
        }
    }

    public bool EnCours => _entree is not null;

    /// <summary>
    /// Bytes per second is 16000 × 1 × 2 = 32000, so 1,920,000 bytes is 60 seconds.
    /// </summary>
    public TimeSpan Duree =>
        _pcm is null ? TimeSpan.Zero : TimeSpan.FromSeconds(_pcm.Length / (double)(Frequence * Canaux * (Bits / 8)));

    public void Demarrer(Action<byte[]> surFin)
    {
        // A second start while recording is ignored; the first callback stays in place.
        if (EnCours)
        {
            return;
        }

        _surFin = surFin;
        _pcm = new MemoryStream();
        _entree = new WaveInEvent
        {
            WaveFormat = new WaveFormat(Frequence, Bits, Canaux),
            BufferMilliseconds = 100,
        };

        _entree.DataAvailable += (_, e) =>
        {
            _pcm?.Write(e.Buffer, 0, e.BytesRecorded);

            // Durée maximale atteinte : on coupe, l'événement RecordingStopped finalise tout seul.
            if (Duree >= DureeMax)
            {
                _entree?.StopRecording();
            }
        };

        // Arrêt demandé, durée maximale ou erreur : la fin est toujours traitée ici.
        _entree.RecordingStopped += (_, _) => Terminer();

        _entree.StartRecording();
    }

    /// <summary>Arrête et livre le WAV : la note sera enregistrée telle quelle.</summary>
    public void Arreter() => _entree?.StopRecording();

    /// <summary>Arrête sans livrer : opérateur qui change de client, note abandonnée.</summary>
    public void Annuler()
    {
        _surFin = null;
        _entree?.StopRecording();
    }

    private void Terminer()
    {
        var pcm = _pcm?.ToArray() ?? [];
        var surFin = _surFin;

        _entree?.Dispose();
        _entree = null;
        _pcm?.Dispose();
        _pcm = null;
        _surFin = null;

        if (surFin is not null && pcm.Length > 0)
        {
            surFin(WavPcm.Encoder(pcm, Frequence, Bits, Canaux));
        }
    }

    /// <summary>
    /// Disposing discards an ongoing take rather than saving it.
    /// </summary>
    public void Dispose() => Annuler();
}
