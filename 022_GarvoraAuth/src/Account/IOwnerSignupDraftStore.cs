using System.Text.Json;

namespace Garvora.Auth.Account;

/// <summary>
/// Persists an owner's signup progress per product so it can be resumed.
/// </summary>
public interface IOwnerSignupDraftStore
{
    /// <summary>
    /// Drafts are keyed by product; null means none is saved for it.
    /// </summary>
    OwnerSignupDraft? Load(string product);
    void Save(OwnerSignupDraft draft);
    void Clear(string product);
}
