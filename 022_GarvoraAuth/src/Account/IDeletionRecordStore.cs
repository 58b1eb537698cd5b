using System.Text.Json;

namespace Garvora.Auth.Account;

/// <summary>
/// Persists the deletion record and the same-device "stay signed in" intent.
/// </summary>
public interface IDeletionRecordStore
{
    /// <summary>
    /// Null means no deletion record is saved.
    /// </summary>
    DeletionRecord? Load();
    void Save(DeletionRecord record);
    void Clear();

    /// <summary>Records a same-device "stay signed in" intent for `sub` on `circuit`,
    /// honored until <paramref name="untilMs"/>.</summary>
    void SetIntent(string sub, string circuit, long untilMs);

    /// <summary>Returns whether a recorded intent for `sub`/`circuit` is still valid at
    /// <paramref name="nowMs"/>.</summary>
    bool TakeIntent(string sub, string circuit, long nowMs);
}
