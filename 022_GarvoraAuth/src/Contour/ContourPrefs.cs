/*
 * Stores the contour settings (mode, manual brand domain and a sticky circuit choice) in one JSON
 * object in memory. A lock guards every read and write of that object. Every change rewrites the
 * whole object to the file, and a null path keeps the settings in memory only.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Contour;

public sealed record StickyContour(BrandCircuit Circuit, string? BrandDomain);

public sealed class ContourPrefs : IContourSettings
{
    private readonly string? _path;
    private readonly object _lock = new();
    private JsonObject _data;

    public ContourPrefs(string? path = null)
    {
        _path = path;
        _data = Read(path);
    }

    public ContourMode Mode
    {
        get
        {
            // The match is case-insensitive. A missing value or an unrecognised name gives Auto.
            lock (_lock) return Enum.TryParse<ContourMode>(Get("contourMode"), true, out var m) ? m : ContourMode.Auto;
        }
    }

    public void SetMode(ContourMode mode)
    {
        lock (_lock) { _data["contourMode"] = mode.ToString(); Flush(); }
    }

    public string? BrandDomain
    {
        get { lock (_lock) { var d = Get("manualBrandDomain"); return d is { Length: > 0 } ? d : null; } }
    }

    public void SetBrandDomain(string? domain)
    {
        lock (_lock)
        {
            // A blank or null domain removes the pin. Any other domain is stored trimmed and
            // lower-cased, so " Example.COM " is saved as "example.com".
            if (string.IsNullOrWhiteSpace(domain)) _data.Remove("manualBrandDomain");
            else _data["manualBrandDomain"] = domain.Trim().ToLowerInvariant();
            // Changing the pinned domain also discards any saved sticky choice.
            _data.Remove("stickyCircuit"); _data.Remove("stickyBrandDomain");
            Flush();
        }
    }

    public StickyContour? Sticky
    {
        get
        {
            lock (_lock)
            {
                var w = Get("stickyCircuit");
                if (string.IsNullOrWhiteSpace(w)) return null;
                var b = Get("stickyBrandDomain");
                // A blank saved brand domain is returned as null, so the sticky choice then names
                // only a circuit.
                return new StickyContour(CircuitWire.Parse(w), string.IsNullOrWhiteSpace(b) ? null : b);
            }
        }
    }

    public void SaveSticky(BrandCircuit circuit, string? brandDomain)
    {
        lock (_lock)
        {
            _data["stickyCircuit"] = CircuitWire.Of(circuit);
            if (brandDomain is null) _data.Remove("stickyBrandDomain"); else _data["stickyBrandDomain"] = brandDomain;
            Flush();
        }
    }

    public void ClearSticky()
    {
        lock (_lock) { _data.Remove("stickyCircuit"); _data.Remove("stickyBrandDomain"); Flush(); }
    }

    /// <summary>
    /// Missing keys and values that are not strings both read as null.
    /// </summary>
    private string? Get(string key) => _data[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private void Flush()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        // The JSON is written to a sibling ".tmp" file first and then moved over the target, so a
        // failed write does not leave a partial file at the settings path.
        File.WriteAllText(tmp, _data.ToJsonString());
        File.Move(tmp, _path, overwrite: true);
    }

    private static JsonObject Read(string? path)
    {
        if (path is null || !File.Exists(path)) return new JsonObject();
        // A missing file, unparsable JSON, or a root that is not an object all start with empty
        // settings. Only JSON and IO errors are absorbed here.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch (Exception e) when (e is JsonException or IOException) { return new JsonObject(); }
    }
}
