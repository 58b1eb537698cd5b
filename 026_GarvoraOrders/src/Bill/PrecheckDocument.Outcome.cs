using System.Globalization;
using System.Linq;

namespace Garvora.Orders.Bill;

/// <summary>How the guest pre-bill left the building.</summary>
public abstract record PrecheckOutcome
{
    /// <summary>
    /// The private constructor keeps the outcomes to the four nested records declared here.
    /// </summary>
    private PrecheckOutcome()
    {
    }

    /// <summary>Paper is in a guest's hand. Terminal: no retry.</summary>
    public sealed record Printed : PrecheckOutcome
    {
        /// <summary>
        /// Printed, Fiscal and Queued carry no data, so a single shared instance serves every use.
        /// </summary>
        public static readonly Printed Instance = new();
    }

    /// <summary>A fiscal environment issued it. Terminal success.</summary>
    public sealed record Fiscal : PrecheckOutcome
    {
        public static readonly Fiscal Instance = new();
    }

    /// <summary>No paper yet, but the command is queued for a device to
    /// print.</summary>
    public sealed record Queued : PrecheckOutcome
    {
        public static readonly Queued Instance = new();
    }

    /// <summary>Not handled — named on screen, never silent.</summary>
    /// <param name="Reason">The guest-facing failure.</param>
    /// <param name="RetrySafe">Whether the attempt may be retried safely.</param>
    public sealed record Failed(string Reason, bool RetrySafe) : PrecheckOutcome;

    /// <summary>Paper is in hand or a fiscal receipt was issued.</summary>
    public bool IsPrinted => this is Printed or Fiscal;
}
