using System.Text;

namespace Garvora.Pos.Service.Training;

/// One training blob per location, in the shared per-installation directory.
///
/// Deliberately apart from the store's pos_setting table, from the session file next
/// to it (a 1-hour TTL would eat a week of training), and from the device credential
/// (wiping that must not wipe a till's training, nor the other way round).
///
/// It is device-local state, on that device like the cart.
/// </summary>
public sealed class PosTrainingStore(string directory)
{
    public string Directory { get; } = directory;

    /// The location id is a uuid today and stays the only way in: a path must never hang
    /// off anything the caller types. Anything that is not an id character maps to `_`,
    /// which also makes `..` unspellable.
    public string PathOf(string locationId)
    {
        var sb = new StringBuilder();
        // Every non-id character becomes '_', dots included, so "a/../b" maps to "a____b" and
        // cannot climb out of Directory.
        foreach (char ch in locationId) sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        return Path.Combine(Directory, "training-" + sb + ".json");
    }

    public PosTrainingState Load(string locationId)
    {
        try
        {
            string p = PathOf(locationId);
            // No file means off.
            return File.Exists(p) ? PosTrainingRules.Parse(File.ReadAllText(p)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Like the session file, an unreadable blob is off, not a crash. The blob is
            // the whole record, so the file holds either the whole parcel or none of it.
            return null;
        }
    }

    /// False on any failure — disk full, read-only directory. Training stays in effect
    /// for the running process either way; only the restart survival is lost.
    public bool Save(string locationId, PosTrainingState state)
    {
        try
        {
            string p = PathOf(locationId);
            // A null state means off. The file is removed, so a restart comes back off.
            if (state is null)
            {
                if (File.Exists(p)) File.Delete(p);
                return true;
            }
            // The directory may not exist yet on the first save.
            System.IO.Directory.CreateDirectory(Directory);
            // The blob is written to a sibling temp file and then moved over the real one, so a
            // failed write leaves the previous blob whole.
            string tmp = p + ".tmp";
            File.WriteAllText(tmp, PosTrainingRules.Serialize(state));
            File.Move(tmp, p, overwrite: true); // atomic on POSIX
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
