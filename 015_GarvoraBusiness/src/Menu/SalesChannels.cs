using System;
using System.Collections.Generic;

namespace Garvora.Business.Menu;

/// <summary>
/// Wire spelling and tiers of the channels, centralized so a new platform is added in one place. The wire keys
/// are <c>web</c>, <c>wolt</c>, <c>glovo</c> and <c>yandexeda</c>.
/// </summary>
public static class SalesChannels
{
    /// <summary>The delivery platforms — every channel but the website.</summary>
    public static readonly IReadOnlyList<SalesChannel> Platforms = new[]
    { SalesChannel.Wolt, SalesChannel.Glovo, SalesChannel.YandexEda };

    /// <summary>Every channel, in display order — the website first.</summary>
    public static readonly IReadOnlyList<SalesChannel> All = new[]
    { SalesChannel.Web, SalesChannel.Wolt, SalesChannel.Glovo, SalesChannel.YandexEda };

    /// <summary>
    /// Any channel without its own arm spells "yandexeda", so a new platform needs an arm here
    /// before its key goes out.
    /// </summary>
    public static string Wire(this SalesChannel c) => c switch
    {
        SalesChannel.Web => "web",
        SalesChannel.Wolt => "wolt",
        SalesChannel.Glovo => "glovo",
        _ => "yandexeda",
    };

    /// <summary>
    /// Every channel but the website counts as a platform, which matches the Platforms list.
    /// </summary>
    public static bool IsPlatform(this SalesChannel c) => c != SalesChannel.Web;

    /// <summary>The platforms on offer — Yandex Eda only when <paramref name="yc"/> is set.</summary>
    public static IReadOnlyList<SalesChannel> PlatformsFor(bool yc) =>
        yc ? new[] { SalesChannel.YandexEda } : Platforms;

    /// <summary>
    /// Any mode but Pickup spells "delivery"; HideModeOf reads the two spellings back.
    /// </summary>
    public static string Wire(this WebHideMode m) => m == WebHideMode.Pickup ? "pickup" : "delivery";

    /// <summary>The hide mode a wire value spells, or null.</summary>
    public static WebHideMode? HideModeOf(string? v) => v switch
    {
        "pickup" => WebHideMode.Pickup,
        "delivery" => WebHideMode.Delivery,
        _ => null,
    };

    /// <summary>Both hide modes — what a website hide covers when it covers them all.</summary>
    public static readonly IReadOnlyList<WebHideMode> HideModes = new[] { WebHideMode.Pickup, WebHideMode.Delivery };
}

/// <summary>
/// One channel's authored state — the sparse shape, so an unauthored channel is
/// <see cref="Visible"/> at the full price.
/// </summary>
/// <param name="Price">
/// null — no own price; otherwise the absolute price only this channel sells the item at.
/// </param>
public sealed record ChannelState(
    bool Hidden = false,
    IReadOnlySet<WebHideMode>? HiddenModes = null,
    double? Price = null)
{
    /// <summary>
    /// The default state is shown, with no hidden modes and no own price. Records change only
    /// through with-expressions, which build new instances, so this shared instance is never
    /// altered.
    /// </summary>
    public static readonly ChannelState Visible = new();

    /// <summary>The website hide modes — empty when none are set.</summary>
    public IReadOnlySet<WebHideMode> Modes => HiddenModes ?? new HashSet<WebHideMode>();

    /// <summary>
    /// A single hidden website mode counts, even while the channel as a whole is not hidden.
    /// </summary>
    public bool AnyHidden => Hidden || Modes.Count > 0;

    /// <summary>
    /// Every website mode hidden is the whole channel hidden, and a channel hidden whole carries no modes.
    /// </summary>
    public ChannelState Normalized() =>
        Hidden ? this with { HiddenModes = null }
        : Modes.Count == SalesChannels.HideModes.Count ? this with { Hidden = true, HiddenModes = null }
        : this;

    /// <summary>Same hide, same hide modes, same price.</summary>
    public bool Same(ChannelState o) =>
        Hidden == o.Hidden && Modes.SetEquals(o.Modes) && Price == o.Price;
}

/// <summary>
/// Where a whole group sells — the words of its badge.
/// </summary>
/// <param name="HiddenIn">Platforms that do not sell it.</param>
/// <param name="WebHiddenModes">Website modes it is withheld from — empty while the site sells it.</param>
/// <param name="PricedIn">Platforms that sell it at their own price.</param>
/// <param name="ByCategory">Whether the hide comes from the section as a whole.</param>
public sealed record ChannelSummary(
    IReadOnlyList<SalesChannel> HiddenIn,
    IReadOnlySet<WebHideMode> WebHiddenModes,
    IReadOnlyList<SalesChannel> PricedIn,
    bool ByCategory)
{
    /// <summary>
    /// Nothing is hidden and nothing is priced, so IsEmpty is true and Badge gives no text.
    /// </summary>
    public static readonly ChannelSummary Empty = new(
        Array.Empty<SalesChannel>(), new HashSet<WebHideMode>(), Array.Empty<SalesChannel>(), false);

    public bool AnyHidden => HiddenIn.Count > 0 || WebHiddenModes.Count > 0;

    /// <summary>
    /// ByCategory is not consulted, so a summary that carries only that flag is still empty.
    /// </summary>
    public bool IsEmpty => !AnyHidden && PricedIn.Count == 0;
}
