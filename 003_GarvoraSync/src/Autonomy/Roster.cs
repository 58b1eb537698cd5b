namespace Garvora.Sync.Autonomy;

/// <summary>A verified roster checkpoint: its version, the role rights by key, and the people.</summary>
public sealed record Roster(
	long Version,
	IReadOnlyDictionary<string, Rights> Roles,
	IReadOnlyList<RosterPerson> People,
	Jws Jws)
{
	/// <summary>
	/// Composite lookup key for a role at one version, e.g. "manager" at 3 gives "manager#3";
	/// grants and roster people resolve roles through it.
	/// </summary>
	public static string RoleKey(string id, long ver) => id + "#" + ver.ToString();
}
