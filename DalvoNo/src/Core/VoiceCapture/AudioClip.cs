
/*
 * Holds one received WAV recording together with its duration and a display label built from a
 * caller-supplied index. The duration is read from the fixed header offsets only, and is zero when
 * the header is short, holds non-positive values or cannot be read.
 */
namespace DalvoNo.Core.VoiceCapture;

/// <summary>
/// A single client recording with its meta-data.
/// </summary>
public sealed class AudioClip
{
    private readonly byte[] _wav;


    public byte[] WavBytes => _wav;
    public TimeSpan Duration { get; }
    public string Label { get; }

    internal AudioClip(byte[] wav, int index)
    {
        _wav = wav;
        Duration = CalculateDuration(wav);
        Label = $"{StringTable.GetString0()}{index}{StringTable.GetString1()}{Duration.ToString(StringTable.GetString2())}";
    }

    // ---------- tiny header-only duration parser ----------
    private static TimeSpan CalculateDuration(byte[] wav)
    {
        if (wav.Length < 44)                       // no proper header
            return TimeSpan.Zero;

        try
        {
            // This reads the 32-bit value at offset 28, which is the byte-rate field of a
            // canonical 44-byte header. Bytes divided by bytes per second gives seconds, so 88200
            // data bytes at 44100 gives 2 s.
            int sampleRate = BitConverter.ToInt32(wav, 28);
            int dataBytes = BitConverter.ToInt32(wav, 40);

            if (sampleRate <= 0 || dataBytes <= 0)
                return TimeSpan.Zero;

            double secs = dataBytes / (double)sampleRate;
            return TimeSpan.FromSeconds(secs);
        }
        catch
        {
            // corrupt or non-standard WAV – fail soft
            return TimeSpan.Zero;
        }
    }
}
