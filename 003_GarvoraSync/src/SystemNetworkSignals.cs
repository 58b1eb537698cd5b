using System.Net.NetworkInformation;

namespace Garvora.Sync;

/// <summary>
/// Production signals, subscribing to <see cref="NetworkChange"/> for the life of the
/// process (observation is an app lifetime concern; there is no unsubscribe). Both events
/// are forwarded because a pure IP change (DHCP renewal, gateway handoff) may never arrive
/// as an availability edge, and missing it would leave a connected machine undetected.
/// </summary>
public sealed class SystemNetworkSignals : INetworkSignals
{
    /// <summary>The process-wide signal source.</summary>
    public static SystemNetworkSignals Instance { get; } = new();

    private SystemNetworkSignals()
    {
        // The handlers are never removed; the singleton lives for the process.
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Changed?.Invoke();
        NetworkChange.NetworkAddressChanged += (_, _) => Changed?.Invoke();
    }

    /// <summary>Whether any online interface exists. When the system information is
    /// unavailable (<see cref="NetworkInformationException"/>) this reports available and
    /// lets the transport's own failure path classify a connection error, rather than
    /// guessing offline.</summary>
    public bool IsAvailable
    {
        get
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch (NetworkInformationException)
            {
                // Reporting available lets a real connection failure decide, so an unreadable
                // interface table never parks the sync as offline.
                return true;
            }
        }
    }

    /// <summary>Raised on any reported change; NetworkTrigger coalesces the burst.</summary>
    public event Action? Changed;
}
