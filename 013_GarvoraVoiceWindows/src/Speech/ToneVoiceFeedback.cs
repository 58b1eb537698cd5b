using System;
using System.Collections.Generic;
using System.IO;
using System.Media;

namespace Garvora.Voice.Windows.Speech
{
    /// <summary>Synthesized cues, cached values, and a <see cref="SoundPlayer"/> that never throws.</summary>
    public sealed class ToneVoiceFeedback : IVoiceFeedback
    {
        /// <summary>
        /// Lazy builds each tone on first use and then reuses the same bytes for every later play.
        /// </summary>
        private static readonly Lazy<byte[]> ListeningTone = new(() => Tones((880, 70)));
        private static readonly Lazy<byte[]> DoneTone = new(() => Tones((660, 70), (990, 90)));
        private static readonly Lazy<byte[]> ErrorTone = new(() => Tones((300, 160)));

        /// <summary>On by default; set false to silence the cues.</summary>
        public bool Enabled { get; set; } = true;

        public void Listening() => Play(ListeningTone.Value);
        public void Done() => Play(DoneTone.Value);
        public void Error() => Play(ErrorTone.Value);

        private void Play(byte[] wav)
        {
            if (!Enabled) return;
            try
            {
                // Play is asynchronous; disposing the player right after does not cut the sound
                // short because the data has already been loaded.
                using var player = new SoundPlayer(new MemoryStream(wav));
                player.Play();
            }
            catch (Exception)
            {
                // A sound card that's busy or missing never fails an interaction.
            }
        }

        /// <summary>A short synthesized sine run at 16 kHz, no asset: each part is (frequency Hz, duration ms).</summary>
        internal static byte[] Tones(params (int Hz, int Ms)[] parts)
        {
            var samples = new List<short>();
            foreach (var (hz, ms) in parts)
            {
                // Example: 70 ms gives 16000 * 70 / 1000 = 1120 samples.
                var count = 16000 * ms / 1000;
                // The fade is a quarter of the part, capped at 80 samples (5 ms); it ramps both
                // ends so the parts don't click.
                var fade = Math.Min(count / 4, 80);
                for (var i = 0; i < count; i++)
                {
                    var envelope = Math.Min(1.0, (double)Math.Min(i, count - 1 - i) / Math.Max(1, fade));
                    // A peak of 9000 leaves headroom below the 16-bit limit of 32767.
                    samples.Add((short)(Math.Sin(2 * Math.PI * hz * i / 16000d) * 9000 * envelope));
                }
            }

            var pcm = new byte[samples.Count * 2];
            // Samples are written in the machine's byte order, which is little-endian on Windows
            // and so matches WAV PCM.
            for (var i = 0; i < samples.Count; i++) BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), samples[i]);

            return WavClip.Wrap(pcm, 16000);
        }
    }
}
