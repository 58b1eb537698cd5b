using System;
using System.Net.Http;
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>
/// The single source of truth for "this failure means the device is offline", so the queue and
/// the screens can never disagree about connectivity. Kept free of platform assemblies.
/// </summary>
public static class NetworkErrors
{
    /// <summary>
    /// Nothing of the app was reachable. Advisory — inspects the exception only, never touches
    /// the network — so a transport uses it to decide HOW to report a failure without that
    /// decision ever gating whether it tries.
    /// </summary>
    public static bool IsOffline(Exception e)
    {
        // An HttpRequestException is judged only by its error kind and its socket cause; its
        // message is never read, so wording cannot make a failure look offline.
        if (e is HttpRequestException h)
        {
            // The connection level itself failed: name resolution or connect. These are
            // genuinely "no server", and report the device offline immediately.
            if (h.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError)
                return true;
            // Otherwise only an underlying socket failure that says nothing is there counts.
            if (h.InnerException is SocketException sp && IsConnectFailure(sp))
                return true;
            // A TLS failure, a reset or a protocol error lands here: something answered, so the
            // device is not reported offline.
            return false;
        }

        // A raw, unwrapped socket fault is the same class of failure as an unreachable connect.
        return e is SocketException se0 && IsConnectFailure(se0);
    }

    /// <summary>
    /// Nothing is listening, or nothing can be reached: the failures that say a server plainly
    /// is not there. Everything else — a reset, an abort — is not reported as offline.
    /// </summary>
    private static bool IsConnectFailure(SocketException s) => s.SocketErrorCode is
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.ConnectionRefused or
        SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;

    /// <summary>
    /// Not-delivered when the failure means offline, lost otherwise.
    /// </summary>
    public static SendResult SendResultOf(Exception e) =>
        IsOffline(e) ? new SendResult.NotDelivered(e.Message) : new SendResult.Lost(e.Message);
}
