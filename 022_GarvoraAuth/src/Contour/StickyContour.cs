/*
 * Stores the resolver's settings (mode, manual brand domain, and a sticky circuit/domain pair) in
 * one JSON object held in memory. Every getter and setter takes the same lock, and each setter
 * changes the object and then writes all of it to disk before releasing the lock. With a null
 * path, nothing is written and settings last only in memory. Setting or clearing the manual brand
 * domain also drops any sticky pair saved before it.
 */
using Garvora.Core.Config;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Auth.Contour;

/// A sticky pair: the circuit plus, when the codes' own domain resolved on the other circuit, the
/// ecosystem to pin (the desktop's keychain slot key).
public sealed record StickyContour(BrandCircuit Circuit, string? BrandDomain);

/// A file-backed `IContourSettings`: the contour keys live in one JSON object that is written
/// atomically (temp file, then move) on every change.
public sealed class ContourPrefs : IContourSettings
{
    private readonly string _path;
    /// <summary>
    /// The file is read once, in the constructor; later changes to it on disk are not picked up.
    /// </summary>
    private JsonObject _data;
    private readonly object _lock = new object();

    public ContourPrefs(string path = null)
    {
        _path = path;
        _data = Read(path);
    }

    public ContourMode Mode
    {
        get
        {
            lock (_lock)
            {
                ContourMode d;
                // A missing, non-string or unknown value gives Auto; parsing ignores case, so
                // "forceaws" reads as ForceAws.
                return Enum.TryParse<ContourMode>(Get("contourMode"), true, out d) ? d : ContourMode.Auto;
            }
        }
    }

    public void SetMode(ContourMode mode)
    {
        lock (_lock)
        {
            _data["contourMode"] = mode.ToString();
            Flush();
        }
    }

    public string BrandDomain
    {
        get
        {
            lock (_lock)
            {
                var d = Get("manualBrandDomain");
                // An empty stored string counts as no pin.
                return d is not null && d.Length > 0 ? d : null;
            }
        }
    }

    public void SetBrandDomain(string domain)
    {
        lock (_lock)
        {
            // A blank domain removes the pin; any other domain is stored trimmed and lowercased.
            if (string.IsNullOrWhiteSpace(domain))
            {
                _data.Remove("manualBrandDomain");
            }
            else
            {
                _data["manualBrandDomain"] = domain.Trim().ToLowerInvariant();
            }
            // Every change to the pin, including clearing it, drops the sticky pair.
            _data.Remove("stickyCircuit");
            _data.Remove("stickyBrandDomain");
            Flush();
        }
    }

    public StickyContour Sticky
    {
        get
        {
            lock (_lock)
            {
                var d = Get("stickyCircuit");
                if (string.IsNullOrWhiteSpace(d))
                {
                    return null;
                }
                var e = Get("stickyBrandDomain");
                // A whitespace-only sticky domain reads as null, leaving just the circuit.
                return new StickyContour(Tokens.CircuitWire.Parse(d), string.IsNullOrWhiteSpace(e) ? null : e);
            }
        }
    }

    public void SaveSticky(BrandCircuit circuit, string brandDomain)
    {
        lock (_lock)
        {
            _data["stickyCircuit"] = Tokens.CircuitWire.Of(circuit);
            if (brandDomain is null)
            {
                _data.Remove("stickyBrandDomain");
            }
            else
            {
                // The sticky domain is stored exactly as given, not normalized like the manual
                // pin.
                _data["stickyBrandDomain"] = brandDomain;
            }
            Flush();
        }
    }

    public void ClearSticky()
    {
        lock (_lock)
        {
            _data.Remove("stickyCircuit");
            _data.Remove("stickyBrandDomain");
            Flush();
        }
    }

    private string Get(string key)
    {
        // Values that are not strings, such as numbers or objects, read as null instead of
        // throwing.
        return _data[key] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
    }

    private void Flush()
    {
        if (_path is null)
        {
            return;
        }
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // The object is written to a sibling temp file and then moved over the target, so a write
        // that fails partway leaves the previous file whole.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, _data.ToJsonString());
        File.Move(tmp, _path, overwrite: true);
    }

    private static JsonObject Read(string path)
    {
        if (path is null || !File.Exists(path))
        {
            return new JsonObject();
        }
        try
        {
            // Malformed JSON, a root that is not an object, or an IO error gives empty settings,
            // and the next Flush overwrites the bad file.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return new JsonObject();
        }
    }
}
