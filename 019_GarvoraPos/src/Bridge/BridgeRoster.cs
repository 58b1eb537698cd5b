using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Bridge;

/// <summary>
/// The read-only hardware roster the local bridge reports at its
/// <c>/v1/devices</c> endpoint: what is connected where, in
/// installation language a duty manager can answer for when a device is
/// missing.
///
/// <para>Parsing is total and pure. Any payload that is not the expected
/// shape, including valid JSON that is not an object, reads as
/// <see cref="Unavailable"/> rather than throwing, because the ask is
/// best effort and a sidebar must never break over it. A device record
/// with no recognizable health is read as
/// <see cref="BridgeDeviceHealth.Unknown"/>, never silently coerced to
/// healthy. Order is the stable installation order: role first, then the
/// bridge's own order within a role, so the list does not jump as
/// devices reconnect.</para>
/// </summary>
public abstract record BridgeRoster
{
    /// <summary>
    /// The private constructor keeps Ok and Unavailable as the only cases, so a switch over a
    /// roster covers every outcome.
    /// </summary>
    private BridgeRoster()
    {
    }

    /// <summary>
    /// The roster came back and parsed. Possibly empty: a bridge with
    /// nothing attached is not a failure to ask.
    /// </summary>
    public sealed record Ok(
        IReadOnlyList<BridgeRosterDevice> Devices) : BridgeRoster
    {
        /// <summary>
        /// Compares devices element by element, because default record equality would compare the
        /// list by reference and two identical parses would differ.
        /// </summary>
        public bool Equals(Ok? other)
            => other is not null && Devices.SequenceEqual(other.Devices);

        /// <summary>
        /// Equal sequences always have equal counts, so this hash agrees with Equals.
        /// </summary>
        public override int GetHashCode() => Devices.Count;
    }

    /// <summary>
    /// There is no usable roster to show for this reason: the bridge is
    /// reachable but did not answer the ask, is on a build that predates
    /// it, or returned something unreadable.
    /// </summary>
    public sealed record Unavailable(
        string Reason) : BridgeRoster;

    /// <summary>
    /// Parses the bridge's <c>/v1/devices</c> body.
    /// </summary>
    /// <param name="raw">
    /// The response body, or <c>null</c> when the ask did not yield one.
    /// </param>
    /// <remarks>
    /// The bridge speaks <c>snake_case</c> and this parser reads exactly
    /// that family and nothing else. Each row is an object with
    /// <c>id</c> / <c>name</c> / <c>model</c> strings, a coarse
    /// <c>kind</c>, a finer installation <c>role</c>, and a nested
    /// <c>status</c> object with <c>state</c> / <c>message</c>. Unknown
    /// roles and kinds read as <see cref="BridgeDeviceRole.Other"/>;
    /// unknown states as <see cref="BridgeDeviceHealth.Unknown"/>; rows
    /// missing a stable id are skipped, since a device with no identity
    /// can neither sort nor update.
    /// </remarks>
    public static BridgeRoster Parse(string? raw)
    {
        JsonObject? root;
        try
        {
            // A null body becomes an empty string, which fails to parse and lands in the catch.
            // Valid JSON that is an array or scalar becomes null through the cast.
            root = JsonNode.Parse(raw ?? "") as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            root = null;
        }

        if (root is null)
        {
            return new Unavailable("bad devices response");
        }

        // A root object without a devices array reads as an empty roster, not as Unavailable.
        if (root["devices"] is not JsonArray list)
        {
            return new Ok(System.Array.Empty<BridgeRosterDevice>());
        }

        var read = new List<BridgeRosterDevice>();
        // Rows that are not objects, including JSON nulls, are dropped here.
        foreach (var item in list.OfType<JsonObject>())
        {
            var id = Str(item, "id");
            // Str trims, so a whitespace-only id counts as missing and the row is skipped.
            if (id is null || id.Length == 0)
            {
                continue;
            }

            // A missing or non-object status gives null state and message, so health reads
            // Unknown.
            var status = item["status"] as JsonObject;
            read.Add(new BridgeRosterDevice(
                Id: id,
                Name: Str(item, "name") is { Length: > 0 } name ? name : id,
                Role: RoleOf(Str(item, "kind"), Str(item, "role")),
                Model: Str(item, "model") is { Length: > 0 } model
                    ? model
                    : null,
                Health: HealthOf(Str(status, "state")),
                Message: Str(status, "message") is { Length: > 0 } msg
                    ? msg
                    : null));
        }

        // The original index is the tie-break within a role. Roles sort by the enum's underlying
        // values. For example, rows printer A, scanner B, printer C come out A, C, B when Printer
        // is declared before Scanner.
        var ordered = read
            .Select((d, i) => (Device: d, Index: i))
            .OrderBy(p => p.Device.Role)
            .ThenBy(p => p.Index)
            .Select(p => p.Device)
            .ToList();

        return new Ok(new SafeList<BridgeRosterDevice>(ordered));
    }

    /// <summary>
    /// Maps the bridge's coarse <c>kind</c> and fine <c>role</c> to the
    /// installation language the roster renders. The finer role always
    /// wins: it names the installation whereas the kind only names the
    /// class. An unrecognized role falls back to the kind, then to
    /// <see cref="BridgeDeviceRole.Other"/>, so a device the bridge does
    /// not yet model still renders a truthful generic word.
    /// </summary>
    public static BridgeDeviceRole RoleOf(string? kind, string? role)
    {
        // The match is exact and case-sensitive. With kind "printer" and role "kitchen_printer"
        // the result is KitchenPrinter. With an unlisted role the same kind gives Printer.
        var fromRole = role switch
        {
            "receipt_printer" => BridgeDeviceRole.ReceiptPrinter,
            "kitchen_printer" => BridgeDeviceRole.KitchenPrinter,
            "label_printer" => BridgeDeviceRole.LabelPrinter,
            "cash_drawer" => BridgeDeviceRole.Drawer,
            "scanner" => BridgeDeviceRole.Scanner,
            "scale" => BridgeDeviceRole.Scale,
            "customer_display" => BridgeDeviceRole.Display,
            "fiscal_printer" => BridgeDeviceRole.Fiscal,
            "card_terminal" => BridgeDeviceRole.Terminal,
            "pour_controller" => BridgeDeviceRole.Pour,
            _ => (BridgeDeviceRole?)null,
        };

        if (fromRole is not null)
        {
            return fromRole.Value;
        }

        return kind switch
        {
            "fiscal" => BridgeDeviceRole.Fiscal,
            "terminal" => BridgeDeviceRole.Terminal,
            "printer" => BridgeDeviceRole.Printer,
            "drawer" => BridgeDeviceRole.Drawer,
            "scale" => BridgeDeviceRole.Scale,
            "scanner" => BridgeDeviceRole.Scanner,
            "display" => BridgeDeviceRole.Display,
            "egais" => BridgeDeviceRole.Egais,
            "pour" => BridgeDeviceRole.Pour,
            _ => BridgeDeviceRole.Other,
        };
    }

    /// <summary>
    /// Maps the bridge's connection <c>state</c> to a display health.
    /// <c>connected</c> is ready even when idle;
    /// <c>disconnected</c> is offline; an unknown or missing state is
    /// <see cref="BridgeDeviceHealth.Unknown"/>, never coerced to
    /// healthy.
    /// </summary>
    public static BridgeDeviceHealth HealthOf(string? state)
    {
        // The state is trimmed but not case-folded, so "Connected" reads as Unknown.
        return state switch
        {
            "connected" => BridgeDeviceHealth.Ready,
            "warning" => BridgeDeviceHealth.Warning,
            "error" => BridgeDeviceHealth.Error,
            "disconnected" => BridgeDeviceHealth.Offline,
            _ => BridgeDeviceHealth.Unknown,
        };
    }

    /// <summary>
    /// Only JSON strings count. Numbers, booleans, null and absent keys all read as null, and a
    /// null object reads as null.
    /// </summary>
    private static string? Str(JsonObject? o, string k)
        => o?[k] is JsonValue jv
           && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
           ? jv.GetValue<string>().Trim()
           : null;
}
