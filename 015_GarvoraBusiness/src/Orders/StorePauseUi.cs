using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Core;

namespace Garvora.Business.Orders;

/// <summary>What one store would be asked to do (UI-level intent, pre-tap/click).</summary>
public sealed record PauseRequest(
    string LocationId,
    PauseMode Mode,
    int? Minutes = null,
    string? UntilIso = null,
    int? ExtraPrepMinutes = null,
    IReadOnlySet<PauseChannel>? Channels = null,
    string? Reason = null)
{
    /// <summary>Target channels; never <c>null</c>.</summary>
    public IReadOnlySet<PauseChannel> Channels { get; init; } = Channels ?? new HashSet<PauseChannel>();

    /// <summary>Equality that compares <see cref="Channels"/> by content rather than by reference.</summary>
    public bool SameAs(PauseRequest? o) =>
        o is not null && this with { Channels = o.Channels } == o && Channels.SetEquals(o.Channels);
}

/// <summary>Length of a temporary pause, with its wire value.</summary>
public abstract partial record PauseTerm(string Wire)
{
    public sealed partial record MinutesTerm() : PauseTerm("minutes")
    {
        /// <summary>
        /// Init-only with no initializer, so it stays 0 unless set.
        /// </summary>
        public int Minutes { get; init; }
    }

    /// <summary>
    /// Carries no minute count; its wire value is always "eod".
    /// </summary>
    public sealed record EndOfDayTerm() : PauseTerm("eod");

    /// <summary>
    /// Every length shares the wire value "custom", so Wire alone does not carry the length; record
    /// equality still compares Minutes.
    /// </summary>
    public sealed record CustomTerm(int Minutes) : PauseTerm("custom");
}
