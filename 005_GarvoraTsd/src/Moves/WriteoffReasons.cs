namespace Garvora.Tsd.Moves;

/// <summary>Writeoff reason catalog and wire mapping (mirrors the TSD/web `writeoffReason` channels).</summary>
public static class WriteoffReasons
{
    /// <summary>Max length of a custom reason (wire 60-char policy, SPC-090).</summary>
    public const int MaxCustom = 60;

    /// <summary>Reason id as stored on a submission (custom lookup restores the free text by it).</summary>
    public static string Id(this WriteoffReason r) => r switch
    {
        WriteoffReason.Spoilage => "spoilage",
        WriteoffReason.Defect => "defect",
        WriteoffReason.Expired => "expired",
        WriteoffReason.Missort => "missort",
        _ => "custom",
    };

    // Fixed reasons map to their web channel; custom carries the free text.
    static string? FixedWire(WriteoffReason r) => r switch
    {
        WriteoffReason.Spoilage => "spoilage",
        WriteoffReason.Defect => "breakage",
        WriteoffReason.Expired => "spoilage",
        WriteoffReason.Missort => "shortage",
        _ => null,
    };

    /// <summary>Wire payload: fixed → its channel; custom → the free text (trimmed, capped at 60).</summary>
    public static string Wire(this WriteoffReason r, string? custom)
    {
        // Fixed reasons ignore the custom text entirely, so Defect always sends "breakage" even
        // when text is passed.
        if (FixedWire(r) is { } fixedWire)
        {
            return fixedWire;
        }

        // Null and whitespace-only text both collapse to empty here; a 70-char entry keeps its
        // first 60 chars after trimming.
        var c = (custom?.Trim() ?? "");
        if (c.Length > MaxCustom)
        {
            c = c[..MaxCustom];
        }

        // An empty custom reason still sends a non-empty payload, "other", rather than an empty
        // string.
        return c.Length == 0 ? "other" : c;
    }

    /// <summary>Built-ins by id (custom ids are per-account, resolved via the catalog).</summary>
    public static WriteoffReason? ById(string id) => All.Cast<WriteoffReason?>().FirstOrDefault(r => r!.Value.Id() == id);

    /// <summary>Built-in choices, in display order.</summary>
    public static IReadOnlyList<WriteoffReason> All { get; } =
        [WriteoffReason.Spoilage, WriteoffReason.Defect, WriteoffReason.Expired, WriteoffReason.Missort, WriteoffReason.Custom];
}
