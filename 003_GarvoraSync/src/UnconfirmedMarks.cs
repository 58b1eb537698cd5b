namespace Garvora.Sync;

public static class UnconfirmedMarks {
	/// <summary>Keep only checks still known by the sync queue.</summary>
	public static Dictionary<string,HashSet<string>> Prune(
			IReadOnlyDictionary<string,HashSet<string>> marks,
			IReadOnlySet<string> open) {
		var r = new Dictionary<string,HashSet<string>>();
		foreach (var (k,s) in marks) {
			// Sets are copied rather than trimmed in place, so the input is left untouched.
			var keep = s.Where(open.Contains).ToHashSet();
			// Keys whose checks are all gone are dropped entirely rather than kept empty.
			if (keep.Count>0) r[k] = keep;
		}
		return r;
	}
}
