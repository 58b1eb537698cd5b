using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;

namespace Garvora.Pos.Host;

/// <summary>Optional settings and services for opening a checkout. Every member has a default: English strings,
/// locale "en", the system clock, a three-second reader tip fetch budget; the rest are unset.</summary>
public sealed record CheckoutOptions
{
    /// <summary>The localized pay-flow screen strings; English by default.</summary>
    public PosText Text { get; init; } = PosText.En;

    /// <summary>The UI language tag; <c>"en"</c> by default.</summary>
    public string Locale { get; init; } = "en";

    /// <summary>The clock seam (<see cref="TimeProvider.System"/> by default).</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>The view settings source; unset by default.</summary>
    public IPosViewSettingsSource? ViewSettings { get; init; }

    /// <summary>The budget for the reader's pre-charge tip fetch; three seconds by default.</summary>
    public TimeSpan ReaderTipFetchTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>The app-lifetime token.</summary>
    public CancellationToken Life { get; init; }

    /// <summary>Whether a card reader of the given kind is configured.</summary>
    public Func<string, bool>? TerminalConfigured { get; init; }

    /// <summary>The user-visible error sink.</summary>
    public Action<Exception, string>? OnError { get; init; }

    /// <summary>The base address of product images.</summary>
    public string? ImagesBase { get; init; }

    /// <summary>Asked before the first settle whether the order can be created.</summary>
    public Func<string, CancellationToken, Task<bool>>? ReadyToCreateOrder { get; init; }

    /// <summary>The cash-rounding settings per key.</summary>
    public Func<string, CashRoundingSettings>? CashRoundingOf { get; init; }

    /// <summary>The at-close fiscal gate: whether the order's settle has a pending fiscal payment.</summary>
    public Func<string, CancellationToken, Task<bool>>? FiscalFirstOf { get; init; }

    /// <summary>The at-close fiscal gate's probe of the fiscal register for a payment.</summary>
    public Func<string, CancellationToken, Task<AdjustKktProbe>>? FiscalFirstKktOf { get; init; }

    /// <summary>The at-close fiscal gate's correction flow.</summary>
    public Func<string, JsonObject, CancellationToken, Task<AdjustCorrectionOutcome>>? FiscalFirstCorrection { get; init; }
}
