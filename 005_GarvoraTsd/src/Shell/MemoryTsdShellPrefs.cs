using System;
using System.Collections.Generic;

namespace Garvora.Tsd.Shell;

/// <summary>In-memory prefs — tests, and embedders that don't want a file.</summary>
public sealed class MemoryTsdShellPrefs : ITsdShellPrefs
{
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent; differently
    /// cased keys are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _map = new(StringComparer.Ordinal);
    /// <summary>
    /// Every read and write takes this lock, so concurrent callers never see the dictionary
    /// mid-update.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>The stored value for <paramref name="key"/>, or <c>null</c> when unset.</summary>
    public string Get(string key)
    {
        lock (_lock) return _map.GetValueOrDefault(key);
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>;
    /// <c>null</c> clears it.</summary>
    public void Set(string key, string value)
    {
        lock (_lock)
        {
            // Null removes the key rather than storing null, so Get returns null for both cleared
            // and never-set keys.
            if (value is null) _map.Remove(key);
            else _map[key] = value;
        }
    }
}
