using System.Windows;

namespace Garvora.UI.Theme;

/// <summary>
/// <para>A batch of <see cref="ResourceDictionary"/> writes that holds the
/// dictionary in its initialising state for its width.</para>
///
/// <para>If the dictionary is already mid-init, the batch is not held and its
/// writes land as plain assignments. <see cref="Dispose"/> runs the release once
/// and is idempotent.</para>
/// </summary>
public sealed class ResourceBatch : IDisposable
{
    private readonly ResourceDictionary _dictionary;
    private readonly bool _held;
    private bool _closed;
    private readonly Dictionary<object, object?> _dropped = new();

    /// <summary>
    /// Begin a shared write batch over <paramref name="dictionary"/>.
    /// </summary>
    public ResourceBatch(ResourceDictionary dictionary)
    {
        _dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));

        try
        {
            // ResourceDictionary.BeginInit throws InvalidOperationException on a nested call,
            // which is how an outer init is detected.
            dictionary.BeginInit();
            _held = true;
        }
        catch (InvalidOperationException)
        {
            // The dictionary is already mid-init: this batch writes unheld.
            _held = false;
        }
    }

    /// <summary>
    /// True when the dictionary accepted the batch, false when it was already
    /// mid-init and the batch is a fall through of plain assignments.
    /// </summary>
    public bool Held => _held;

    /// <summary>
    /// Removes a key and remembers its prior value for this batch's close.
    /// </summary>
    public void Remove(object key)
    {
        // Only the first removal of a key records its value, and only while held. An unheld batch
        // removes at once and has nothing to restore.
        if (_held && !_dropped.ContainsKey(key) && _dictionary.Contains(key))
        {
            _dropped[key] = _dictionary[key];
        }

        _dictionary.Remove(key);
    }

    /// <summary>
    /// Sets a key, clearing any remembered value for it.
    /// </summary>
    public void Set(object key, object? value)
    {
        // Example: Remove("A") followed by Set("A", x) forgets A's old value, so x survives
        // Dispose.
        _dropped.Remove(key);
        _dictionary[key] = value;
    }

    /// <summary>
    /// Stores each remembered value back before closing, closing only if this
    /// instance opened the batch. Idempotent.
    /// </summary>
    public void Dispose()
    {
        if (_closed || !_held)
        {
            return;
        }

        // Marked closed before EndInit, so a throw from EndInit is not retried by a second
        // Dispose.
        _closed = true;

        foreach (var (key, value) in _dropped)
        {
            _dictionary[key] = value;
        }

        // Restored keys are present through EndInit and removed right after it. Each removal then
        // lands as an ordinary post-init change, and the keys still end up absent.
        _dictionary.EndInit();
        foreach (var key in _dropped.Keys)
        {
            _dictionary.Remove(key);
        }
    }
}
