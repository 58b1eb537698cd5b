using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>Auto thank-you after a sale (Square-style).</summary>
public sealed record CustomerScreenThanks(bool On, string Text, int Seconds);

/// <summary>Operator's chosen screen theme — design presets (style, synced from DbDisplayStyle)
/// first, built-ins second. Drives a class on the customer terminal; the terminal falls
/// back to its own default when the name matches nothing. Mode "custom" means
/// someone edited vars away from a preset; <see cref="Base"/> names the preset they started from.</summary>
public sealed record CustomerScreenTheme(string Mode, string? Id = null, string? Base = null);

/// <summary>One screen's resolved content. Round is monotonic per location: the customer
/// screen dedupes on a round NUMBER, not content, so every POS materialise path
/// must carry the blob's Rev verbatim (a drifted generated rev would MASK a real
/// later publish until the next reboot). <see cref="ItemImages"/> passes through
/// untouched — never materialised POS-side: the only consumers are the web panel
/// and the device BROADCAST tier, which reads the raw blob. The POS never fetches
/// remote URLs — the device proxies them on demand.</summary>
public sealed record CustomerScreenConfig(
    int Rev,
    bool Enabled,
    IReadOnlyList<string> Blocks,
    IReadOnlyList<string> Hidden,
    string Side,
    CustomerScreenIdle Idle,
    CustomerScreenThanks Thanks,
    CustomerScreenTheme Theme,
    bool ItemImages = false,
    string TextSize = "md",
    CustomerScreenImage? Logo = null)
{
    /// <summary>
    /// Records compare list members by reference, so this override compares Blocks and Hidden by
    /// content and in order. Logo goes through the static Equals so that two null logos count as
    /// equal.
    /// </summary>
    public bool Equals(CustomerScreenConfig? o) => o is not null
        && Rev == o.Rev && Enabled == o.Enabled
        && Blocks.SequenceEqual(o.Blocks) && Hidden.SequenceEqual(o.Hidden)
        && Side == o.Side
        && Idle.Equals(o.Idle) && Thanks.Equals(o.Thanks) && Theme.Equals(o.Theme)
        && ItemImages == o.ItemImages && TextSize == o.TextSize
        && Equals(Logo, o.Logo);
    /// <summary>
    /// This hashes only a subset of what Equals compares, and Blocks only by its count. That keeps
    /// equal configs hashing alike even when their lists are separate instances. Anything added
    /// here must also be compared in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Rev, Enabled, Side, Blocks.Count, Theme);

    /// <summary>Wire form — identical to the blob stored in DbPosLocation.CustomerScreenJson
    /// and to the `customerScreen` field of the T:"display" socket push. theme.base
    /// is omitted (not null) when unset, matching the POS bridge's serialisation.</summary>
    public JsonObject ToJson()
    {
        var theme = new JsonObject { ["mode"] = Theme.Mode, ["id"] = Theme.Id };
        // The key is left out rather than written as null, so a reader sees no "base" at all for
        // an unset preset.
        if (Theme.Base is not null) theme["base"] = Theme.Base;
        return new JsonObject
        {
            ["rev"] = Rev,
            ["enabled"] = Enabled,
            ["blocks"] = new JsonArray([.. Blocks.Select(x => (JsonNode?)JsonValue.Create(x))]),
            ["hidden"] = new JsonArray([.. Hidden.Select(x => (JsonNode?)JsonValue.Create(x))]),
            ["side"] = Side,
            ["idle"] = new JsonObject
            {
                ["mode"] = Idle.Mode,
                ["text"] = Idle.Text,
                ["images"] = new JsonArray([.. Idle.Images.Select(i => (JsonNode?)ImageJson(i))]),
                ["intervalSec"] = Idle.IntervalSec,
                ["video"] = Idle.Video?.ToJson(),
            },
            ["thanks"] = new JsonObject
            {
                ["on"] = Thanks.On,
                ["text"] = Thanks.Text,
                ["seconds"] = Thanks.Seconds,
            },
            ["theme"] = theme,
            ["itemImages"] = ItemImages,
            ["textSize"] = TextSize,
            ["logo"] = Logo is null ? null : ImageJson(Logo),
        };
    }

    /// <summary>
    /// This is shared by idle images and the logo, so both always serialise with the same shape.
    /// </summary>
    internal static JsonObject ImageJson(CustomerScreenImage i)
    {
        var o = new JsonObject { ["url"] = i.Url };
        // A null source drops the key, following the same convention as theme.base.
        if (i.Source is not null) o["source"] = i.Source;
        return o;
    }
}

/// <summary>A resolved screen config plus where it came from. <see cref="Source"/> is the
/// provenance pill text ("<i>store setting</i>" / "<i>legacy settings</i>" / "<i>pairing
/// handshake</i>" / "<i>site link</i>" / "<i>bridge mode</i>" / "<i>none</i>"); <see cref="Enabled"/> is null for
/// provisional answers — tried but unreachable — so the caller keeps its current value
/// rather than flapping; <see cref="Raw"/> is the blob verbatim for the device
/// BROADCAST tier (idle.images[].source preserved — never materialised).</summary>
public sealed record CustomerScreenResolved(
    string Source,
    bool Legacy,
    bool? Enabled,
    CustomerScreenConfig? Config,
    JsonObject? Raw = null)
{
    /// <summary>Nothing resolved — web element hidden until the next 30s retry.</summary>
    public static CustomerScreenResolved None { get; } = new("none", Legacy: true, null, null);

    /// <summary>
    /// A null Enabled or Config still writes its key, as JSON null. The provisional and "none"
    /// answers therefore keep a fixed shape.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["source"] = Source,
        ["legacy"] = Legacy,
        ["enabled"] = Enabled,
        ["config"] = Config?.ToJson(),
    };
}
