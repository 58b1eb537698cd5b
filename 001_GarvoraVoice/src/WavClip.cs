using System.Buffers.Binary;

namespace Garvora.Voice;

/// <summary>Упаковка записи PCM16 в WAV и base64 для отправки на сервер.
/// Слишком короткие записи не отправляются, слишком длинные обрезаются до <see cref="MaxPcmBytes" />.</summary>
public static class WavClip
{
    /// <summary>Размер WAV-заголовка PCM 16 бит.</summary>
    public const int HeaderBytes = 44;
    public const int SampleRate = 16_000;
    public const string Mime = "audio/wav";

    /// <summary>Наибольший объём PCM, который отправляется; остальное отбрасывается.</summary>
    public const int MaxPcmBytes = 928_000;

    /// <summary>Записи короче <see cref="MinPcmBytes" /> (0,1 с) не отправляются.</summary>
    public const int MinPcmBytes = 3_200;

    public static byte[] Wrap(ReadOnlySpan<byte> pcm, int sampleRate = SampleRate)
    {
        // Example: 16 000 Hz mono 16-bit gives 32 000 bytes per second.
        var byteRate = sampleRate * 16 / 8; // байт в секунду: моно, 16 бит
        var wav = new byte[HeaderBytes + pcm.Length];
        var span = wav.AsSpan();
        System.Text.Encoding.ASCII.GetBytes("RIFF".AsSpan(), span[..4]);
        // The RIFF size counts everything after its own 8 bytes: 36 more header bytes plus the
        // data.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm.Length);
        System.Text.Encoding.ASCII.GetBytes("WAVE".AsSpan(), span[8..12]);
        System.Text.Encoding.ASCII.GetBytes("fmt ".AsSpan(), span[12..16]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16); // размер подблока «fmt» для PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1); // формат PCM без сжатия
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1); // один канал
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], byteRate);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2); // байт на кадр
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16); // бит на отсчёт
        System.Text.Encoding.ASCII.GetBytes("data".AsSpan(), span[36..40]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm.Length);
        pcm.CopyTo(span[HeaderBytes..]);
        return wav;
    }

    /// <summary>Наибольшая амплитуда отсчётов PCM 16 бит.</summary>
    public static int Peak(ReadOnlySpan<byte> pcm)
    {
        var peak = 0;
        var evenEnd = pcm.Length - pcm.Length % 2; // неполный последний отсчёт не читается
        for (var i = 0; i < evenEnd; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm[i..]);
            var a = sample < 0 ? -sample : sample;
            if (a > peak) peak = a;
        }
        // The -32768 sample has magnitude 32768, which is capped to short.MaxValue.
        return Math.Min(peak, short.MaxValue);
    }

    /// <summary>PCM 16 бит → WAV → base64 вместе с MIME-типом; <c>null</c>, если запись короче <see cref="MinPcmBytes" />.</summary>
    public static (string Base64, string MimeType)? Encode(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length < MinPcmBytes) return null;
        // At 32 000 bytes per second the cap is 29 seconds and the minimum 0.1 seconds; both are
        // even, so whole samples are kept.
        var wav = Wrap(pcm.Length > MaxPcmBytes ? pcm[..MaxPcmBytes] : pcm);
        return (Convert.ToBase64String(wav), Mime);
    }
}
