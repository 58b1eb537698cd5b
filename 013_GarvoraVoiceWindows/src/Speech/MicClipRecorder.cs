using System;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Garvora.Voice.Windows.Speech
{
    /// <summary>Records the microphone to an in-memory WAV and decodes it to 16 kHz mono PCM, which transcription and
    /// wake-word scoring want.</summary>
    internal sealed class MicClipRecorder : IAsyncDisposable
    {
        private MediaCapture? _capture;
        private InMemoryRandomAccessStream? _stream;
        private bool _recording;

        public bool IsRecording => _recording;

        public async Task StartAsync()
        {
            // Any earlier capture is torn down first, so calling Start twice never leaves two
            // devices open.
            await DisposeAsync();
            _capture = new MediaCapture();
            // Audio only, in the speech category.
            var settings = new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio, MediaCategory = MediaCategory.Speech };
            await _capture.InitializeAsync(settings);
            _stream = new InMemoryRandomAccessStream();
            var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Low);
            // 16 kHz, one channel, 16-bit is the target format; the decoder below still normalizes
            // whatever actually arrives.
            profile.Audio = AudioEncodingProperties.CreatePcm(16000, 1, 16);
            await _capture.StartRecordToStreamAsync(profile, _stream);
            _recording = true;
        }

        /// <summary>16 kHz mono PCM s16, or null if nothing was captured.</summary>
        public async Task<byte[]?> StopAsync()
        {
            // Returns null when there was no start or it already stopped, so a double stop is
            // harmless.
            if (_capture == null || _stream == null || !_recording) return null;
            // Cleared before awaiting, so a DisposeAsync running during the stop does not call
            // StopRecordAsync a second time.
            _recording = false;
            try
            {
                await _capture.StopRecordAsync();
                // The cast to uint assumes the clip is under 4 GB, which holds for short speech
                // clips.
                var size = (uint)_stream.Size;
                if (size == 0) return null;
                using var input = _stream.GetInputStreamAt(0);
                using var reader = new DataReader(input);
                await reader.LoadAsync(size);
                var buffer = new byte[size];
                reader.ReadBytes(buffer);
                var wav = WavPcm.Read(buffer);
                if (wav == null) return null;
                // The profile asks for 16 kHz mono, but the capture can come back at another rate or in stereo —
                // transcription and the scorer both expect 16 kHz mono, so every clip is converted here, once.
                var (pcm, sampleRate, channels) = wav.Value;
                return WavPcm.ToMono16k(pcm, sampleRate, channels);
            }
            finally
            {
                // The device and stream are always released, even when decoding fails or throws,
                // so each clip needs a new StartAsync.
                await DisposeAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            var capture = _capture;
            _capture = null;
            if (capture != null)
            {
                if (_recording)
                {
                    _recording = false;
                    // A failed stop during teardown is ignored so that the capture is still
                    // disposed.
                    try { await capture.StopRecordAsync(); } catch (Exception) { }
                }
                capture.Dispose();
            }

            _stream?.Dispose();
            _stream = null;
        }
    }
}
