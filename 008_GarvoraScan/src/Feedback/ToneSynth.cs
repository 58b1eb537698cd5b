namespace Garvora.Scan.Feedback;

/// <summary>16-bit PCM WAV synth of a feedback pattern. An empty <c>Hz</c> step is a rest; multiple
/// frequencies on one step are a chord.</summary>
public static class ToneSynth
{
    /// <param name="volume">0..1 peak level.</param>
    public static byte[] Wav(IReadOnlyList<ToneStep> steps, double volume, int sampleRate = 22050)
    {
        // The 0.9 factor leaves headroom. For example, volume 0.85 gives a peak of about 25067.
        double amp = Math.Clamp(volume, 0, 1) * 0.9 * short.MaxValue;
        // This is a count of samples: 5 ms at 22050 Hz is 110 samples.
        int rampMs = Math.Max(1, sampleRate * 5 / 1000);
        var samples = new List<short>();
        foreach (var st in steps)
        {
            // Integer division truncates, so 100 ms gives 2205 samples, and a non-positive Ms
            // yields none.
            int n = Math.Max(0, sampleRate * st.Ms / 1000);
            for (int i = 0; i < n; i++)
            {
                if (st.Hz.Count == 0) { samples.Add(0); continue; } // rest
                // The envelope is 0 at the first and last sample of each step, which prevents
                // clicks between steps.
                double env = Math.Min(1.0, (double)Math.Min(i, n - 1 - i) / rampMs); // attack/release
                double v = 0;
                foreach (var f in st.Hz)
                    v += Math.Sin(2 * Math.PI * f * i / sampleRate);
                v /= st.Hz.Count; // average the chord voices to avoid clipping
                samples.Add((short)Math.Round(v * amp * env));
            }
        }
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // Mono 16-bit audio takes 2 bytes per sample.
            int dataLen = samples.Count * 2;
            // The RIFF size is everything after this field: 36 header bytes plus the data.
            bw.Write("RIFF"u8); bw.Write(36 + dataLen); bw.Write("WAVE"u8);
            bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            // Byte rate is sampleRate × 2 and block align is 2 for mono 16-bit.
            bw.Write(sampleRate); bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write("data"u8); bw.Write(dataLen);
            foreach (var s in samples) bw.Write(s);
            bw.Flush();
        }
        // ToArray still works after the writer has closed the stream.
        return ms.ToArray();
    }

    /// <summary>Convenience: synth the canonical pattern for a class at 0–100 volume.</summary>
    public static byte[] ForClass(ScanEventClass c, int volume) =>
        Wav(FeedbackPattern.ForClass(c).Steps(), volume / 100.0);
}
