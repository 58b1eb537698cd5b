using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// The durable keypad-bindings file. <see cref="Load"/> goes through
/// <c>PosKeypad.Parse</c>, so invalid entries are dropped and Load...Save is
/// not always the identity. Data layer only.
/// </summary>
public sealed class PosKeypadStore
{
        public PosKeypadStore(string path) => Path = path;

        /// <summary>The bindings file path.</summary>
        public string Path { get; }

        /// <summary>
        /// Absent is an empty set (not an error); malformed JSON and an
        /// IO/permission failure are an empty set too.
        /// </summary>
        public IReadOnlyList<KeypadBinding> Load()
        {
                try
                {
                        // A file removed between Exists and the read throws FileNotFoundException,
                        // an IOException, and so also ends as an empty set.
                        return File.Exists(Path) ? PosKeypad.Parse(File.ReadAllText(Path)) : [];
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                        // Any other exception type propagates to the caller.
                        return [];
                }
        }

        // Creates the directory, writes a temp file beside the target, then renames it over.

        /// <summary>Filesystem failure collapses to false.</summary>
        public bool Save(IEnumerable<KeypadBinding> bindings, DateTimeOffset? at = null)
        {
                try
                {
                        string? dir = System.IO.Path.GetDirectoryName(Path);

                        // A bare file name gives an empty directory, meaning the current one, so
                        // nothing is created.
                        if (!string.IsNullOrEmpty(dir))
                                Directory.CreateDirectory(dir);

                        // The temp file sits beside the target so the rename stays on one volume.
                        // A leftover from an earlier failure is overwritten.
                        string tmp = Path + ".tmp";

                        File.WriteAllText(tmp, PosKeypad.ToFile(bindings, at ?? DateTimeOffset.UtcNow));
                        // If the write fails, the old bindings file stays untouched, though the
                        // temp file may remain.
                        File.Move(tmp, Path, overwrite: true);
                        return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                        return false;
                }
        }
}
