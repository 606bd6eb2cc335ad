/*
 * Post-processes a WAV byte array by decoding it to interleaved float samples with NAudio,
 * optionally trimming quiet samples from both ends and then scaling to a fixed peak. The result is
 * re-encoded as 16-bit PCM WAV with the input's sample rate and channel count. Trimming runs
 * before normalization, so the peak is measured only on the kept audio. Any exception returns the
 * input bytes unchanged.
 */
using System.IO;
using NAudio.Wave;

namespace AudioProcessing;

internal static class AudioPostProcessor
{
    /// <summary>
    /// Samples whose magnitude is below this value on the -1..1 float scale count as silence when
    /// trimming.
    /// </summary>
    private const float SilenceThreshold = 0.02f;
    /// <summary>
    /// Peak magnitude that normalization scales the loudest sample to, on the -1..1 float scale.
    /// </summary>
    private const float TargetPeak = 0.708f;
    public static byte[] ProcessAudio(byte[] wav, bool normalize, bool trimSilence)
    {
        // With both options off the input is returned as is, without being decoded or re-encoded
        // to 16-bit.
        if (!normalize && !trimSilence) return wav;
        try
        {
            float[] samples;
            int sampleRate, channels;
            using (var input = new MemoryStream(wav))
            using (var reader = new WaveFileReader(input))
            {
                sampleRate = reader.WaveFormat.SampleRate;
                channels = reader.WaveFormat.Channels;
                samples = ReadAllSamples(reader.ToSampleProvider());
            }

            if (trimSilence) samples = TrimSilence(samples);
            if (normalize) samples = Normalize(samples);
            return EncodePcm16Wav(samples, sampleRate, channels);
        }
        catch
        {
            return wav;
        }
    }

    private static float[] ReadAllSamples(ISampleProvider provider)
    {
        const int bufferSize = 4096;
        float[] buffer = new float[bufferSize];
        var samples = new List<float>(1 << 16);
        int read;
        // Reads in 4096-float chunks until the provider returns 0, copying only the filled part of
        // each chunk.
        while ((read = provider.Read(buffer, 0, bufferSize)) > 0)
            for (int i = 0; i < read; i++)
                samples.Add(buffer[i]);
        return samples.ToArray();
    }

    private static byte[] EncodePcm16Wav(float[] samples, int sampleRate, int channels)
    {
        byte[] pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            float sample = Math.Clamp(samples[i], -1f, 1f);
            // Negative values are scaled by 32768 and positive ones by 32767, so -1 maps to -32768
            // and 1 maps to 32767 without overflowing a short.
            short value = (short)(sample < 0 ? sample * 0x8000 : sample * 0x7FFF);
            // The low byte is written first, giving the little-endian order of PCM WAV data.
            pcm[i * 2] = (byte)(value & 0xFF);
            pcm[i * 2 + 1] = (byte)((value >> 8) & 0xFF);
        }

        using var output = new MemoryStream();
        using (var writer = new WaveFileWriter(output, new WaveFormat(sampleRate, 16, channels)))
        {
            writer.Write(pcm, 0, pcm.Length);
            // The array is copied before the writer is disposed, so the written data is flushed to
            // the stream first.
            writer.Flush();
            return output.ToArray();
        }
    }

    private static float[] TrimSilence(float[] samples)
    {
        int start = 0;
        while (start < samples.Length && MathF.Abs(samples[start]) < SilenceThreshold) start++;
        int end = samples.Length - 1;
        while (end > start && MathF.Abs(samples[end]) < SilenceThreshold) end--;
        // For [0.01, 0.5, 0.3, 0.01], start is 1 and end is 2, giving [0.5, 0.3]. If every sample
        // is quiet or only one remains, the original array is returned untrimmed.
        return start < end ? samples[start..(end + 1)] : samples;
    }

    private static float[] Normalize(float[] samples)
    {
        if (samples.Length == 0) return samples;
        float peak = 0f;
        foreach (var sample in samples)
        {
            float magnitude = MathF.Abs(sample);
            if (magnitude > peak) peak = magnitude;
        }

        // Near-silent input is left unscaled so the gain never becomes huge or infinite.
        if (peak < 1e-6f) return samples;
        const float target = TargetPeak;
        // For example, a peak of 0.354 gives a gain of 2.
        float gain = target / peak;
        var result = new float[samples.Length];
        for (int i = 0; i < samples.Length; i++) result[i] = samples[i] * gain;
        return result;
    }
}
