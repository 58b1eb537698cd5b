using System.Text.Json.Nodes;

namespace Garvora.Auth.Account;

/// <summary>The cache-file half of <see cref="SupportCodeClient"/>: the code, when it was fetched
/// and for which account, kept in <c>cacheFile</c> so it survives a restart.</summary>
public sealed partial class SupportCodeClient
{
    /// <summary>Drops the stale entry: the next load fetches again. The file keeps the code with a
    /// zero stamp, so a restart does not serve it as fresh either.</summary>
    private void ZeroStamp()
    {
        if (_mem is { } m) SaveLocked(m.Sc, 0, m.Acct);
        _mem = null;
    }

    /// <summary>The current account; an entry cached before any account was known is re-homed to it.</summary>
    private string? AcctAndRehomeLocked()
    {
        var acct = SafeAccount();
        lock (_lock)
        {
            if (acct is not null && _mem is { Acct: null } m)
            {
                _mem = (m.Sc, m.At, acct);
                SaveLocked(m.Sc, m.At, acct);
            }
        }
        return acct;
    }

    /// <summary>Writes the entry through a temp file; a failed write only loses the cache.</summary>
    private void SaveLocked(string sc, long at, string? acct)
    {
        try
        {
            if (System.IO.Path.GetDirectoryName(cacheFile) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            var tmp = cacheFile + ".tmp";
            File.WriteAllText(tmp, new JsonObject { ["sc"] = sc, ["at"] = at, ["acct"] = acct }.ToJsonString());
            File.Move(tmp, cacheFile, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The entry in the file; a missing, unreadable or zero-stamped one is no entry.</summary>
    private static (string Sc, long At, string? Acct)? ReadFile(string cacheFile)
    {
        try
        {
            if (!File.Exists(cacheFile) || JsonNode.Parse(File.ReadAllText(cacheFile)) is not JsonObject o) return null;
            var sc = o["sc"]?.GetValue<string>();
            var at = o["at"]?.GetValue<long>() ?? 0;
            return sc is null || at == 0 ? null : (sc, at, o["acct"]?.GetValue<string>());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
