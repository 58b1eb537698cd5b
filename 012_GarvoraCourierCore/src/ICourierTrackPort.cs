/*
 * Tracking port that starts and stops tracking, publishes or clears presence per owner and courier
 * sub, finishes a target, and uploads a proof photo.
 */
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;

namespace Garvora.Courier.Core;

public interface ICourierTrackPort
{
    Task<bool> StartAsync(CancellationToken ct = default);

    Task StopAsync();

    Task PublishPresenceAsync(string ownerId, string courierSub, TrackPoint point,
        CancellationToken ct = default);

    Task ClearPresenceAsync(string ownerId, string courierSub, TrackPoint lastPoint,
        CancellationToken ct = default);

    /// <summary>
    /// The caller supplies mayFinish, the test over the TrackTarget that decides whether it may
    /// finish.
    /// </summary>
    Task<bool> FinishAsync(TrackTarget target, TrackPoint point, Func<TrackTarget, bool> mayFinish,
        CancellationToken ct = default);

    /// <summary>
    /// The photo goes in as raw JPEG bytes, and a string comes back.
    /// </summary>
    Task<string> UploadProofPhotoAsync(string domain, string orderId, byte[] jpeg,
        CancellationToken ct = default);
}
