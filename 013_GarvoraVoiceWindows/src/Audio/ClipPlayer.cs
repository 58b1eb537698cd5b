using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace Garvora.Voice.Windows.Audio;

/// <summary>Plays one in-memory clip (WAV or MP3) at a time on the default output; a new clip or
/// <see cref="Stop"/> ends the one playing.</summary>
internal sealed class ClipPlayer
{
    private readonly MediaPlayer _player = new() { AudioCategory = MediaPlayerAudioCategory.Speech };
    private TaskCompletionSource<bool>? _playing;

    public ClipPlayer()
    {
        // A clip that can't be decoded counts as played, so a turn never hangs on it.
        _player.MediaEnded += (_, _) => Interlocked.Exchange(ref _playing, null)?.TrySetResult(true);
        _player.MediaFailed += (_, _) => Interlocked.Exchange(ref _playing, null)?.TrySetResult(true);
    }

    /// <summary>True when the clip played to its end, false when it was stopped or cancelled.</summary>
    public async Task<bool> PlayAsync(byte[] bytes, string mime, double volume, CancellationToken ct)
    {
        Stop();
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            writer.DetachStream();
        }
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _playing = done;
        using var stop = ct.Register(Stop);
        _player.Volume = volume;
        _player.Source = MediaSource.CreateFromStream(stream, mime);
        _player.Play();
        return await done.Task;
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref _playing, null) is not { } playing) return;
        _player.Pause();
        _player.Source = null;
        playing.TrySetResult(false);
    }

    public void Close()
    {
        Stop();
        _player.Dispose();
    }
}
