namespace Garvora.Core.Platform;

public interface ISecretStore
{
    /// <summary>
    /// Null means nothing is stored under that name.
    /// </summary>
    string? Read(string name);
    void Write(string name, string value);
    /// <summary>
    /// Clear removes the whole namespace; Delete removes one name.
    /// </summary>
    void Delete(string name);

    /// <summary>Delete this app's entire secret namespace. Used by a first-launch
    /// reinstall reset: Linux libsecret secrets survive package removal, so a fresh
    /// install must purge them before storage is opened.</summary>
    void Clear();
}
