/*
 * Extracts 16-bit integer PCM from a RIFF/WAVE buffer and converts it to 16 kHz mono. Read walks
 * the chunk list, keeps the fmt chunk's fields and returns the first data chunk's samples, or null
 * when the header, format or layout doesn't fit. ToMono16k takes the bytes, rate and channel count
 * Read returns, averages each frame's channels and resamples linearly; ToBytes packs the result as
 * little-endian 16-bit samples.
 */
using System.Buffers.Binary;

namespace Garvora.Voice;

public static class WavPcm
{
    public static (byte[] Pcm, int SampleRate, int Channels)? Read(ReadOnlySpan<byte> wav)
    {
        // Bytes 4 to 8, the RIFF size field, are never checked.
        if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav[8..12].SequenceEqual("WAVE"u8))
            return null;

        int? rate = null, channels = null, bits = null, format = null;
        var offset = 12;

        while (offset + 8 <= wav.Length)
        {
            var id = wav.Slice(offset, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav[(offset + 4)..]);
            var body = offset + 8;
            if (size < 0) return null;

            if (id.SequenceEqual("fmt "u8) && size >= 16 && body + 16 <= wav.Length)
            {
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wav[(body + 2)..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(wav[(body + 4)..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(wav[(body + 14)..]);
                format = BinaryPrimitives.ReadUInt16LittleEndian(wav[body..]);
                // 0xFFFE is WAVE_FORMAT_EXTENSIBLE; the real format code leads the SubFormat GUID
                // at body offset 24.
                if (format == 0xFFFE && size >= 26 && body + 26 <= wav.Length)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(wav[(body + 24)..]);
            }
            else if (id.SequenceEqual("data"u8))
            {
                // A data chunk met before any fmt chunk fails here, since format is still null.
                if (format != 1 || bits != 16 || rate is null or <= 0 || channels is null or <= 0) return null;
                // A zero or oversized length falls back to the rest of the buffer.
                var len = size == 0 || size > wav.Length - body ? wav.Length - body : size;
                // Stereo frames are 4 bytes, so 1003 bytes become 1000.
                len -= len % (2 * channels.Value);   // align to whole frames
                return (wav.Slice(body, len).ToArray(), rate.Value, channels.Value);
            }

            // Odd sizes carry one pad byte: size 3 moves on to body + 4.
            offset = body + size + (size & 1);   // chunks are word-aligned
        }
        return null;
    }

    // Downmix to mono and resample to 16 kHz (linear interpolation).
    public static byte[] ToMono16k(ReadOnlySpan<byte> pcm, int sampleRate, int channels)
    {
        var frames = pcm.Length / (2 * channels);
        var mono = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            var sum = 0;
            for (var c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(pcm[((i * channels + c) * 2)..]);
            mono[i] = (short)(sum / channels);
        }
        if (sampleRate == 16000) return ToBytes(mono);

        // The long cast keeps frames * 16000 from overflowing; 48000 frames at 48 kHz give 16000.
        var outFrames = (int)((long)frames * 16000 / sampleRate);
        var resampled = new short[outFrames];
        for (var i = 0; i < outFrames; i++)
        {
            var srcF = i * (double)sampleRate / 16000;
            var a = (int)srcF;
            // Clamping b keeps the last outputs inside mono.
            var b = Math.Min(a + 1, frames - 1);
            var t = srcF - a;
            resampled[i] = (short)Math.Round(mono[a] * (1 - t) + mono[b] * t);
        }
        return ToBytes(resampled);
    }

    private static byte[] ToBytes(short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), samples[i]);
        return bytes;
    }
}
