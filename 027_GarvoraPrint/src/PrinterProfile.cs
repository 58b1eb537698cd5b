/*
 * Defines a registered printer record that holds its transport address and print options, writes
 * them to a JSON object and rebuilds them from one. Parse needs id, transport and address; the
 * other options fall back to a default PrinterOptions when missing or invalid, and numeric options
 * are clamped to fixed ranges. GuessLanguage picks a printer language by testing name patterns in
 * a fixed order. The Json helpers read each value as invariant-culture text, so numbers and
 * booleans can arrive either as JSON literals or as strings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Print.Driver;
using Garvora.Print.Transport;

namespace Garvora.Print;

/// <summary>A registered printer. Everything a hardware invocation needs,
/// so a client addresses the printer by id alone.</summary>
public sealed partial record PrinterProfile
{
    public PrinterProfile(
        string id,
        string name,
        TransportKind transport,
        string address, // USB printer name, "host:port" for TCP, or a device path
        PrinterOptions? options = null)
    {
        Id = id;
        Name = name;
        Transport = transport;
        Address = address;
        // A null argument becomes a default PrinterOptions, so the constructor never leaves
        // Options null.
        Options = options ?? new();
    }

    public string Id { get; init; }

    public string Name { get; init; }

    public TransportKind Transport { get; init; }

    public string Address { get; init; }

    public PrinterOptions Options { get; init; }

    public string TcpHost => Address.Split(':')[0];

    /// <summary>Raw-port 9100 unless the address carries an explicit
    /// ":port" suffix.</summary>
    public int TcpPort
    {
        get
        {
            // Everything after the first colon must parse as an integer: "host:9101" gives 9101,
            // while "host", "host:" or "host:abc" give 9100.
            int i = Address.IndexOf(':');
            return i >= 0 && int.TryParse(Address[(i + 1)..],
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)
                ? p
                : 9100;
        }
    }

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["transport"] = TransportKindWire.Wire(Transport),
        ["address"] = Address,
        ["language"] = PrinterLanguageWire.Wire(Options.Language),
        ["dpi"] = Options.Dpi,
        ["escposWidthDots"] = Options.EscposWidthDots,
        ["gapMm"] = Options.GapMm,
        ["density"] = Options.Density,
        ["speed"] = Options.Speed,
        ["nativeCodes"] = Options.NativeCodes,
        ["escposCut"] = Options.EscposCut,
    };

    public static PrinterProfile? Parse(JsonObject? o)
    {
        // Returns null instead of throwing when the object or any required key is absent.
        if (o is null) return null;
        string? id = Json.Str(o, "id");
        TransportKind? transport = TransportKindWire.FromWire(Json.Str(o, "transport"));
        string? address = Json.Str(o, "address");
        if (id is null || transport is null || address is null) return null;
        var stock = new PrinterOptions();
        return new PrinterProfile(
            id: id,
            name: Json.Str(o, "name") ?? "",
            transport: transport.Value,
            address: address,
            options: new PrinterOptions
            {
                Language = PrinterLanguageWire.FromWire(Json.Str(o, "language")) ?? stock.Language,
                Dpi = Json.Int(o, "dpi") is 203 or 300 ? Json.Int(o, "dpi")!.Value : stock.Dpi,
                EscposWidthDots = Math.Clamp(Json.Int(o, "escposWidthDots") ?? stock.EscposWidthDots, 200, 832),
                GapMm = Math.Clamp(Json.Num(o, "gapMm") ?? stock.GapMm, 0, 10),
                Density = Math.Clamp(Json.Int(o, "density") ?? stock.Density, 0, 15),
                Speed = Math.Clamp(Json.Int(o, "speed") ?? stock.Speed, 1, 12),
                NativeCodes = Json.Bool(o, "nativeCodes") ?? stock.NativeCodes,
                EscposCut = Json.Bool(o, "escposCut") ?? stock.EscposCut,
            });
    }

    /// <summary>Best-effort language guess from a USB driver/printer name.
    /// Patterns are lowercase and the input is lowercased once here.</summary>
    [GeneratedRegex("zq\\d|qln|ql \\d|imz")] private static partial Regex CpclModel();
    [GeneratedRegex("\\bz[dt]\\d|gk4|gx4")] private static partial Regex ZplModel();
    [GeneratedRegex("tsc|xp-?[34]\\d\\d|xp-p3|gprinter|gp-|label")] private static partial Regex TsplModel();
    [GeneratedRegex("pos|58|80|mpt|rpp|sunmi|receipt")] private static partial Regex EscposModel();

    public static PrinterLanguage GuessLanguage(string name)
    {
        var lower = name.ToLowerInvariant();
        // Order decides overlaps: "zebra zq520" matches the CPCL pattern first and never reaches
        // the ZPL check.
        if (CpclModel().IsMatch(lower)) return PrinterLanguage.Cpcl;
        if (lower.Contains("zebra", StringComparison.Ordinal) || ZplModel().IsMatch(lower))
            return PrinterLanguage.Zpl;
        if (TsplModel().IsMatch(lower)) return PrinterLanguage.Tspl;
        if (EscposModel().IsMatch(lower)) return PrinterLanguage.EscPos;
        // A name that matches no pattern gets the same result as a TSPL match.
        return PrinterLanguage.Tspl;
    }
}

/// <summary>Tiny null-safe JsonObject accessors shared across this host.
/// Numbers parse the invariant-culture canonical text (cross-platform safe,
/// unlike GetValue&lt;int&gt;() on localized floats).</summary>
internal static class Json
{
    /// <summary>
    /// A non-string scalar returns its JSON text, so 203 gives "203" and true gives "true". JSON
    /// null, a missing key, or a nested object or array gives null.
    /// </summary>
    public static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Null => null,
            _ => v.ToJsonString(),
        }
        : null;

    /// <summary>
    /// Numeric strings such as "12.5" parse as well, because Str returns the string's contents.
    /// </summary>
    public static double? Num(JsonObject o, string k) =>
        double.TryParse(Str(o, k), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

    /// <summary>
    /// Integer style rejects "3.0", so that value reads as null and the caller's default applies.
    /// </summary>
    public static int? Int(JsonObject o, string k) =>
        int.TryParse(Str(o, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;

    /// <summary>
    /// Only the exact lowercase text counts, from a JSON boolean or a string. "True" or 1 gives
    /// null.
    /// </summary>
    public static bool? Bool(JsonObject o, string k) => Str(o, k) switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };
}
