/*
 * Declares a photo uploader that puts bytes at a url with a content type. Also declares the enums
 * for incoming transfer states, finish-button labels, note kinds and write-off reasons.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Moves;

public interface IPhotoUploader
{
    /// <summary>
    /// Success comes back only as a bool, so a failed upload carries no reason.
    /// </summary>
    Task<bool> PutAsync(string url, byte[] bytes, string contentType);
}

public enum IncomingState
{
    InTransit,
    Receiving,
    Received,
}

public enum MovesFinishLabel
{
    Post,
    Send,
    Accept,
    Submit,
}

public enum MovesNoteKind
{
    Raw,
    UnknownCode,
    SeveralProducts,
    NotProductCode,
    BadScan,
    NotInPlan,
    Posted,
    Sent,
    Accepted,
    PostNeedsNetwork,
    PostFailed,
    SubmittedOffline,
    SubmittedForPost,
    HandedOff,
    Fefo,
}

public enum WriteoffReason
{
    Spoilage,
    Defect,
    Expired,
    Missort,
    Custom,
}
