/*
 * Wraps a block of 16-bit audio samples with a millisecond timestamp, a sample rate (16 kHz unless
 * given) and an optional speech flag.
 */
namespace Garvora.Talk.Audio;

public sealed class PcmFrame
{
    public PcmFrame(short[] samples, long tsMs, int sampleRate = 16_000, bool? speech = null)
    {
        Samples = samples;
        SampleRate = sampleRate;
        TsMs = tsMs;
        Speech = speech;
    }

    public short[] Samples { get; }
    public int SampleRate { get; }
    public long TsMs { get; }
    /// <summary>
    /// Null when the constructor got no speech value.
    /// </summary>
    public bool? Speech { get; }
}
