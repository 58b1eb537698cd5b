namespace Garvora.Print.Queue;

/// Result of one delivery attempt, classified by the worker. LAN-send failures
/// (device rebooting, printer paper-out) retry from the ON-PHONE queue and
/// never reach the in-progress ticket: <see cref="Uncertain"/> is reported only
/// after the bytes hit the printer (a post-send status round-trip failure,
/// covering IMin online, IMin railPrint's `printing` lag and the generic
/// backend's self-report), <see cref="Fatal"/> for vendor/transport dead ends
/// (IMin USB, Elgin USB, no printer registered). Generic
/// <see cref="Retry"/> exists for daemon port-parity; the .NET queue retries
/// via PostSendRetry instead.
public abstract record JobOutcome
{
    /// <summary>
    /// The private constructor confines subclasses to the nested records, so a switch over these
    /// cases covers every outcome.
    /// </summary>
    private JobOutcome() { }

    public sealed record Done : JobOutcome
    {
        /// <summary>
        /// Shared instance for the payload-free case; record equality still matches any other
        /// instance, so comparisons need not rely on reference identity.
        /// </summary>
        public static readonly Done Instance = new();
    }
    /// Handed to the PC spooler: daemon-confirmed or the no-confirm backstop.
    public sealed record QueuedOnPc : JobOutcome
    {
        public static readonly QueuedOnPc Instance = new();
    }
    public sealed record Retry(string Reason) : JobOutcome;
    public sealed record Fatal(string Reason) : JobOutcome;
    /// Bytes went out but this status round-trip timed out: the printer may
    /// still be printing the TICKET, so the job is Uncertain — the ticket is
    /// NOT rolled back; the panel Resend button is the escape hatch.
    public sealed record Uncertain(string Reason) : JobOutcome;
}
