using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Pay;

/// <summary>
/// Bill superseded by a merge. A merge can take a table order and finish it at the target,
/// so the cached file is left holding a status ('superseded') or a merge reference instead.
/// Enforce it where each action is taken.
/// </summary>
public static class MergedBill
{
    /// <summary>
    /// Any one marker is enough, so a bill counts as merged even when the list status and the
    /// cached file disagree.
    /// </summary>
    public static bool IsMerged(string? listStatus, OrderFile? file) =>
        IsSuperseded(listStatus) || IsSuperseded(file?.Status)
        || !string.IsNullOrWhiteSpace(file?.SupersededBy)
        || !string.IsNullOrWhiteSpace(file?.MergedInto?.OrderId);

    /// <summary>The bill a merged order now lives on — number (as "#N"), else the
    /// table/tab label, else raw ids — for telling the cashier exactly where to pay.</summary>
    public static string TargetLabel(OrderFile? file)
    {
        var into = file?.MergedInto;
        // ToString on a string value may keep its JSON quotes, so they are trimmed; a number such
        // as 42 gives "42" and then "#42".
        var number = into?.OrderNumber is JsonValue v ? v.ToString().Trim('"') : null;
        // A literal "null" is treated as no number, so the next label in the fallback order is
        // used.
        if (!string.IsNullOrWhiteSpace(number) && number != "null")
            return "#" + number;
        if (!string.IsNullOrWhiteSpace(into?.TableLabel))
            return into!.TableLabel!;
        if (!string.IsNullOrWhiteSpace(into?.OrderId))
            return into!.OrderId!;
        if (!string.IsNullOrWhiteSpace(file?.SupersededBy))
            return file!.SupersededBy!;
        // An empty label means no target is known; Refusal shows "?" in its place.
        return "";
    }

    /// <summary>Refusal text for a merged bill, or null when acting is fine. <paramref name="template"/>
    /// carries a "{target}" slot.</summary>
    public static string? Refusal(string? listStatus, OrderFile? file, string template) =>
        IsMerged(listStatus, file)
            ? template.Replace("{target}", string.IsNullOrWhiteSpace(TargetLabel(file)) ? "?" : TargetLabel(file), StringComparison.Ordinal)
            : null;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Superseded " counts.
    /// </summary>
    private static bool IsSuperseded(string? s) =>
        s?.Trim().ToLowerInvariant() == "superseded";
}
