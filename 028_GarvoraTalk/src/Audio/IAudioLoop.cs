using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Talk.Audio;

/// <summary>
/// The audio side of a talk: Capture opens the mic and yields
/// <see cref="PcmFrame"/>s; Play plays one synthesized clip.
/// </summary>
public interface IAudioLoop
{
    /// PCM frames until cancelled.
    IAsyncEnumerable<PcmFrame> CaptureAsync(CancellationToken ct = default);

    /// Play one clip and wait for the result. <paramref name="tag"/> labels the play.
    Task<PlaybackResult> PlayAsync(TalkAudio audio, string tag, CancellationToken ct = default);

    /// <summary>
    /// Stops the clip currently playing; Close releases the loop itself.
    /// </summary>
    void StopPlayback();
    void Close();
}
