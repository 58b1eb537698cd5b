/*
 * Holds the fixed values for the customer screen: limits for idle text, images, interval and
 * video, thanks-phase durations, byte caps checked before fetching, and the allowed names for
 * phases, sides, idle modes, media and text sizes. Lookups by block id or text size fall back to a
 * default instead of failing. The media host set is built from the brand URLs on first access and
 * then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Config;

namespace Garvora.Pos.Display;

/// <summary>Namen, Werte und Grenzen des Kundenbildschirms. Klein bleibt klein,
/// alles hier ist ein Wert, keine Logik.</summary>
public static class CustomerScreenCatalog
{
    // Fläche.
    public const string SideDefault = "full";

    // Ruhebild.
    public const string IdleModeDefault = "logo";
    public const int IdleTextMax = 80;
    public const int IdleImagesMax = 6;
    /// <summary>
    /// Slideshow interval bounds in seconds; the default of 8 lies inside 4 to 60.
    /// </summary>
    public const int IdleIntervalMin = 4;
    public const int IdleIntervalMax = 60;
    public const int IdleIntervalDefault = 8;

    // Danke-Phase.
    public const int ThanksTextMax = 60;
    /// <summary>
    /// Thanks phase lasts 2 to 30 seconds, 5 by default.
    /// </summary>
    public const int ThanksSecondsMin = 2;
    public const int ThanksSecondsMax = 30;
    public const int ThanksSecondsDefault = 5;

    // Video im Ruhebild.
    public const long VideoMaxBytes = 52428800; // 50 MiB
    /// <summary>
    /// Each video may be up to 50 MiB and 120 seconds; the 256 MiB device cache holds five such
    /// maximum-size videos, since 5 × 50 = 250.
    /// </summary>
    public const int VideoMaxSeconds = 120;
    /// <summary>Was auf dem Gerät liegen darf, alle Videos zusammen.</summary>
    public const long DeviceCacheBytes = 268435456; // 256 MiB

    // Größen, diesseitige Prüfung vor dem Holen.
    public const int ConfigBytes = 8 * 1024;
    /// <summary>
    /// Byte limits: 8 × 1024 = 8192 for a config, 32768 for a frame.
    /// </summary>
    public const int FrameBytes = 32 * 1024;
    public const int TicketItems = 200;

    /// <summary>
    /// Each entry gives id, required, on by default, orderable, slot and the phases it shows in.
    /// Only ticketLines and total are required, and thanks alone is not orderable, has an empty
    /// slot and shows only in the thanks phase.
    /// </summary>
    public static IReadOnlyList<CustomerScreenBlockDef> Blocks { get; } =
    [
        new("header",      Required: false, DefaultOn: true, Orderable: true,  "start",        ["ticket", "payment"]),
        new("ticketLines", Required: true,  DefaultOn: true, Orderable: true,  "start",        ["ticket", "payment"]),
        new("savings",     Required: false, DefaultOn: true, Orderable: true,  "beforeTotal",  ["ticket", "payment"]),
        new("fees",        Required: false, DefaultOn: true, Orderable: true,  "beforeTotal",  ["ticket", "payment"]),
        new("tips",        Required: false, DefaultOn: true, Orderable: true,  "beforeTotal",  ["ticket", "payment"]),
        new("total",       Required: true,  DefaultOn: true, Orderable: true,  "beforeTotal",  ["ticket", "payment"]),
        new("payQr",       Required: false, DefaultOn: true, Orderable: true,  "end",          ["payment"]),
        new("thanks",      Required: false, DefaultOn: true, Orderable: false, "",             ["thanks"]),
    ];

    public static IReadOnlyList<string> Phases { get; } = ["idle", "ticket", "payment", "thanks"];
    public static IReadOnlyList<string> Sides { get; } = ["full", "left", "right"];
    public static IReadOnlyList<string> IdleModes { get; } = ["logo", "text", "images", "video"];
    public static IReadOnlyList<string> MediaSchemes { get; } = ["https"];
    public static IReadOnlyList<string> MediaSources { get; } = ["adMonitor", "location", "upload"];
    public static IReadOnlyList<string> VideoExtensions { get; } = ["mp4", "webm"];

    // Textgröße auf dem Gerät, abgestimmt je Anzeige.
    public const string TextSizeDefault = "md";
    public static IReadOnlyList<string> TextSizes { get; } = ["sm", "md", "lg", "xl"];
    /// <summary>
    /// Ordinal keys, so "LG" finds no entry.
    /// </summary>
    public static IReadOnlyDictionary<string, double> TextScales { get; } =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            { "sm", 0.85 },
            { "md", 1.00 },
            { "lg", 1.20 },
            { "xl", 1.40 },
        };

    /// <summary>
    /// Null or unknown sizes give 1.0; for example "lg" gives 1.20 but "LG" gives 1.0.
    /// </summary>
    public static double TextScale(string size) =>
        size != null && TextScales.TryGetValue(size, out var s) ? s : 1.0;

    /// <summary>
    /// Filled once by MediaHosts: URLs that do not parse as absolute are dropped, and hosts are
    /// lower-cased.
    /// </summary>
    private static IReadOnlySet<string> _mediaHosts;

    /// <summary>Die Hosts, von denen die Marken Bilder und Videos ausliefern.</summary>
    public static IReadOnlySet<string> MediaHosts => _mediaHosts ??= Brands.All
        .SelectMany(b => new[] { b.CdnBase, b.ImagesBase })
        .Select(u => Uri.TryCreate(u, UriKind.Absolute, out var parsed) ? parsed.Host.ToLowerInvariant() : null)
        .Where(h => !string.IsNullOrEmpty(h))
        .Select(h => h!)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// First block with exactly this id, or the default value when none matches.
    /// </summary>
    public static CustomerScreenBlockDef Block(string id) => Blocks.FirstOrDefault(b => b.Id == id);
}
