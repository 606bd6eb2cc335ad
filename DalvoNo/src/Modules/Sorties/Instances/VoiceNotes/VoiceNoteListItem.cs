/*
 * Represents one saved voice note as a list row: its WAV bytes, duration and recording time as
 * text, its playback state and a 28-bar waveform. The From factories build a row from either an
 * instance note or a client note entity and compute the waveform once from the bytes. During
 * playback, MettreAJourProgression moves the clock and marks bars as played, and Reinitialiser
 * clears both on stop.
 */
using Prism.Mvvm;
using DalvoNo.Infrastructure.Media;

namespace DalvoNo.Modules.Sorties.Instances.VoiceNotes;

public class VoiceNoteListItem : BindableBase
{
    private bool _isPlaying;
    private bool _isPaused;
    private const int BarCount = 28;
    /// <summary>
    /// Lowest bar height, used for quiet parts and whenever the WAV cannot be read.
    /// </summary>
    private const float SilenceFloor = 0.10f;

    public int Id { get; set; }
    public byte[] WavBytes { get; set; } = null!;
    public string DurationText { get; set; } = null!;
    public string TimeText { get; set; } = null!;
    public WaveBar[] WaveformBars { get; set; } = null!;

    public bool IsPlaying
    {
        get => _isPlaying;
        // EstArretee is derived from IsPlaying, so its change is raised here too.
        set { if (SetProperty(ref _isPlaying, value)) RaisePropertyChanged(nameof(EstArretee)); }
    }

    public bool IsPaused { get => _isPaused; set => SetProperty(ref _isPaused, value); }

    /// <summary>Inverse d'IsPlaying — la barre n'apparaît que quand le player est à l'arrêt.</summary>
    public bool EstArretee => !IsPlaying;

    private string _positionText = "0:00";
    /// <summary>Horloge du player pendant l'écoute ("0:04") — remplacée par DurationText à l'arrêt.</summary>
    public string PositionText { get => _positionText; private set => SetProperty(ref _positionText, value); }

    private double _vitesse = 1.0;
    /// <summary>Vitesse de lecture courante — cyclée par le bouton, reprise au démarrage.</summary>
    public double Vitesse
    {
        get => _vitesse;
        // VitesseText is derived from Vitesse, so it is refreshed whenever the speed changes.
        set { if (SetProperty(ref _vitesse, value)) RaisePropertyChanged(nameof(VitesseText)); }
    }
    /// <summary>Libellé du bouton : "×1", "×1.5", "×2"…</summary>
    public string VitesseText => Vitesse == 1.0 ? "×1" : $"×{Vitesse:0.#}".Replace(',', '.');
    /// <summary>
    /// Raw duration used for the progress fraction; DurationText shows the same value as m:ss.
    /// </summary>
    public int DurationSeconds { get; set; }

    /// <summary>Avance la progression pendant l'écoute : horloge + barres déjà jouées.</summary>
    public void MettreAJourProgression(double secondes)
    {
        if (secondes < 0) secondes = 0;
        // Truncates to whole seconds, so 64.7 s shows as 1:04.
        var total = (int)secondes;
        PositionText = $"{total / 60}:{total % 60:D2}";
        // une barre est « jouée » dès que la position a atteint sa fraction de la durée
        double fraction = DurationSeconds > 0 ? secondes / DurationSeconds : 0;
        // The clock is still updated when there are no bars.
        if (WaveformBars is null) return;
        // Bar i ends at (i+1)/28 of the note. At 7.5 s of a 15 s note the fraction is 0.5, so the
        // first 14 bars are marked played.
        foreach (var bar in WaveformBars)
            bar.Joue = bar.Fraction <= fraction;
    }

    /// <summary>Arrêt ou fin de lecture : retour à la durée, aucune barre jouée.</summary>
    public void Reinitialiser()
    {
        // Vitesse is left untouched, so the chosen speed carries over to the next playback.
        IsPlaying = false;
        IsPaused = false;
        PositionText = "0:00";
        if (WaveformBars is null) return;
        foreach (var bar in WaveformBars)
            bar.Joue = false;
    }

    /// <summary>
    /// Instance notes use the short date format without the year.
    /// </summary>
    public static VoiceNoteListItem From(InstanceVoiceNoteSet entity, int index)
        => From(entity.Id, entity.WavBytes, entity.RecordedAt, entity.DurationSeconds);

    /// <summary>
    /// Client notes include the year in their time text.
    /// </summary>
    public static VoiceNoteListItem From(ClientVoiceNoteSet entity)
        => From(entity.Id, entity.WavBytes, entity.RecordedAt, entity.DurationSeconds, "dd/MM/yyyy HH:mm");

    /// <summary>
    /// Formats the duration as m:ss (125 s gives 2:05); the date follows the current culture.
    /// </summary>
    private static VoiceNoteListItem From(int id, byte[] wav, DateTime recordedAt, int s, string formatDate = "dd/MM HH:mm") => new()
    {
        Id = id,
        WavBytes = wav,
        DurationText = $"{s / 60}:{s % 60:D2}",
        DurationSeconds = s,
        TimeText = recordedAt.ToString(formatDate),
        WaveformBars = ComputeWaveform(wav, BarCount),
        IsPlaying = false,
    };

    // ─────────── Forme d'onde ───────────

    /// <summary>Hauteurs (0,10..1) des barres, normalisées sur le pic du clip.</summary>
    private static WaveBar[] ComputeWaveform(byte[] wav, int barCount)
    {
        // Each bar gets its normalized height and the end fraction of the duration it covers; the
        // last bar ends at exactly 1.
        var amp = CalculerAmplitudes(wav, barCount);
        var bars = new WaveBar[barCount];
        for (int i = 0; i < barCount; i++)
            bars[i] = new WaveBar { Hauteur = amp[i], Fraction = (i + 1.0) / barCount };
        return bars;
    }

    private static double[] CalculerAmplitudes(byte[] wav, int barCount)
    {
        var amp = new double[barCount];
        // Anything shorter than the canonical 44-byte WAV header gets a flat waveform.
        if (wav is null || wav.Length < 44)
        {
            for (int i = 0; i < barCount; i++) amp[i] = SilenceFloor;
            return amp;
        }
        try
        {
            const int dataOffset = 44;
            // Reads the data size stored at byte 40 of the canonical header, capped to the bytes
            // actually present after the header.
            int dataLen = Math.Min(BitConverter.ToInt32(wav, 40), wav.Length - dataOffset);
            int sampleCount = dataLen / 2;
            if (sampleCount <= 0)
            {
                for (int i = 0; i < barCount; i++) amp[i] = SilenceFloor;
                return amp;
            }
            // Samples are 16-bit, two bytes each, split evenly across the bars. Any remainder
            // after the last bar is ignored. A clip with fewer samples than bars uses one sample
            // per bar, and bars beyond the data end up at the floor.
            int samplesPerBar = Math.Max(1, sampleCount / barCount);
            double maxAmp = 0;
            for (int b = 0; b < barCount; b++)
            {
                int from = dataOffset + b * samplesPerBar * 2;
                // Stopping one byte short of the array end keeps s+1 inside the array for ToInt16.
                int to = Math.Min(from + samplesPerBar * 2, wav.Length - 1);
                double sum = 0;
                int n = 0;
                for (int s = from; s + 1 < to; s += 2)
                {
                    // Dividing by 32768 maps each sample into -1..1; the bar's value is the RMS of
                    // its samples.
                    double sample = BitConverter.ToInt16(wav, s) / 32768.0;
                    sum += sample * sample;
                    n++;
                }
                amp[b] = n > 0 ? Math.Sqrt(sum / n) : 0;
                if (amp[b] > maxAmp) maxAmp = amp[b];
            }
            // Scales so the loudest bar is 1. For example, RMS values 0.2 and 0.05 become 1 and
            // 0.25, while 0.01 becomes 0.05 and is raised to the 0.10 floor. An all-silent clip
            // keeps scale 1 and ends up flat.
            double scale = maxAmp > 0 ? 1.0 / maxAmp : 1.0;
            for (int i = 0; i < barCount; i++)
                amp[i] = Math.Max(SilenceFloor, amp[i] * scale);
        }
        catch
        {
            // Any exception while reading gives the same flat waveform as an empty clip.
            for (int i = 0; i < barCount; i++) amp[i] = SilenceFloor;
        }
        return amp;
    }
}
