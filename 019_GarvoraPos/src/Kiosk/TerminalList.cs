using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Kiosk;

/// <summary>A paired terminal as the bridge reports it.</summary>
public sealed record BridgeTerminalDevice(
    string Id,
    string Name = "",
    string? Model = null,
    string? State = null);

/// <summary>
/// Bridge-side terminal discovery response.
/// </summary>
public abstract record TerminalList
{
    /// <summary>
    /// The private constructor limits the cases to the nested Ok and Unavailable.
    /// </summary>
    private TerminalList()
    {
    }

    /// <summary>The bridge's paired terminals.</summary>
    public sealed record Ok(IReadOnlyList<BridgeTerminalDevice> Devices) : TerminalList
    {
        /// <summary>
        /// Compares devices element by element rather than by list reference.
        /// </summary>
        public bool Equals(Ok? other) =>
            other is not null && Devices.SequenceEqual(other.Devices);

        /// <summary>
        /// The count agrees with element-wise equality, since equal sequences have equal counts.
        /// </summary>
        public override int GetHashCode() => Devices.Count;
    }

    /// <summary>
    /// The bridge could not answer, or its answer is not recognisable. The
    /// caller must treat this as "no data" — never as an empty list.
    /// </summary>
    public sealed record Unavailable(string Reason) : TerminalList;

    /// <summary>
    /// Parses the bridge's device list, keeping the entries whose
    /// <c>kind</c> is "terminal". Any well-formed answer is
    /// <see cref="Ok"/> (possibly empty); an unparseable answer is
    /// <see cref="Unavailable"/>.
    /// </summary>
    public static TerminalList Parse(string raw)
    {
        JsonObject? root;
        try
        {
            // A valid JSON root that is not an object also ends up null here.
            root = JsonNode.Parse(raw) as JsonObject;
        }
        catch (JsonException)
        {
            root = null;
        }
        if (root is null)
        {
            return new Unavailable("bad devices response");
        }
        if (root["devices"] is not JsonArray ds)
        {
            // A well-formed object without a devices array counts as an empty list, not as
            // unavailable.
            return new Ok([]);
        }
        var list = new List<BridgeTerminalDevice>();
        // Non-object entries are ignored.
        foreach (var node in ds.OfType<JsonObject>())
        {
            if (Str(node, "kind") != "terminal")
            {
                continue;
            }
            if (Str(node, "id") is not { Length: > 0 } id)
            {
                continue;
            }
            var model = Str(node, "model");
            // A missing status object gives a null state rather than throwing.
            var status = Str(node["status"] as JsonObject, "state");
            list.Add(new BridgeTerminalDevice(
                id,
                Str(node, "name") ?? "",
                model is { Length: > 0 } ? model : null,
                status is { Length: > 0 } ? status : null));
        }
        return new Ok(list);
    }

    /// <summary>
    /// Trimming turns whitespace-only values into "", which the callers treat as absent.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>().Trim()
            : null;
}
