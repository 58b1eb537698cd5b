using System.Net.Http;
using Garvora.Auth;

namespace Garvora.Pos.Host;

/// <summary>
/// Configuration for a <see cref="PosCounterHost"/>. Every field has a sensible
/// default; callers override only what differs (locale text, time source, the
/// viewer's access-role source).
/// </summary>
/// <param name="Text">UI copy + error-translation table. Defaults to <see cref="PosText.En"/>.</param>
/// <param name="Locale">BCP-47-ish locale tag passed to date formatting. Defaults to <c>"en"</c>.</param>
/// <param name="Time">Clock used to stamp the ledger. Defaults to <see cref="TimeProvider.System"/>.</param>
/// <param name="ViewSettings">Shared POS display settings source.
/// <c>null</c> = no per-viewer settings source.</param>
/// <param name="ReaderTipFetchTimeout">Upper time limit for fetching the card reader's tip
/// result. Defaults to three seconds.</param>
/// <param name="Life">
/// Cancellation root for the host's background work.
/// </param>
/// <param name="OnError">
/// Optional observer invoked with the original exception and a short context
/// tag wherever the host swallows or degrades a failure.
/// </param>
public sealed record CheckoutOptions
{
    public PosText Text { get; init; } = PosText.En;
    public string Locale { get; init; } = "en";
    public TimeProvider Time { get; init; } = TimeProvider.System;
    public Garvora.Pos.Controller.IPosViewSettingsSource? ViewSettings { get; init; }
    /// <summary>
    /// A fetch that takes longer than this limit runs out of time.
    /// </summary>
    public TimeSpan ReaderTipFetchTimeout { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// The default token never cancels, so background work runs until the host stops it.
    /// </summary>
    public CancellationToken Life { get; init; }
    /// <summary>
    /// When null, swallowed failures go unreported.
    /// </summary>
    public Action<Exception, string>? OnError { get; init; }
}
