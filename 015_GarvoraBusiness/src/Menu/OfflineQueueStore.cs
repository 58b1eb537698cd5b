/*
 * Keeps a list of T in one file through caller-supplied encode and decode delegates, with Load and
 * Save serialised on a per-instance lock. File-system errors are swallowed: Load then returns an
 * empty list, and Save leaves the previous file in place.
 */
namespace Garvora.Business.Menu;

public sealed class OfflineQueueStore<T>(
	string path,
	Func<IEnumerable<T>, string> encode,
	Func<string, IReadOnlyList<T>> decode
)
{
	private readonly Lock _lock = new();

	public IReadOnlyList<T> Load()
	{
		lock (_lock)
		{
			try
			{
				return File.Exists(path) ? decode(File.ReadAllText(path)) : [];
			}
			catch (IOException)
			{
				return [];
			}
			catch (UnauthorizedAccessException)
			{
				return [];
			}
		}
	}

	public void Save(IEnumerable<T> list)
	{
		lock (_lock)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path)!);
				var tmp = path + ".tmp";
				// The list is written to a sibling .tmp file and then moved over the target, so a
				// failed write never leaves a half-written queue at path.
				File.WriteAllText(tmp, encode(list));
				File.Move(tmp, path, true);
			}
			catch (IOException)
			{
				// Whatever happened, lost nothing, will work next time. 
			}
			catch (UnauthorizedAccessException)
			{
				// Ditto
			}
		}
	}
}
