
namespace Garvora.Sync;

/// <summary>
/// Decorator om en <see cref="ILanDiscovery"/>: lægger finderens fund til egne Adverts.
/// Egen mDNS vinder ved dublet (samme NodeId). Advertise og Close går videre til den
/// indpakkede; Close stopper også finderen.
/// </summary>
public sealed class ProbingLanDiscovery(ILanDiscovery inner, LanBridgeFinder finder) : ILanDiscovery
{
	public LanBridgeFinder Finder { get; } = finder;

	private readonly ILanDiscovery _inner = inner;

	public void Advertise(LanAdvert ad) => _inner.Advertise(ad);

	public IReadOnlyList<LanAdvert> Adverts
	{
		get
		{
			// The wrapped discovery's own adverts come first, so they win over probed ones that
			// share a NodeId.
			var own = _inner.Adverts;
			var found = Finder.Adverts;
			// Nothing was probed, so the wrapped list is returned as is and no copy is made.
			if (found.Count == 0) return own;
			var ids = new HashSet<string>(own.Select(a => a.NodeId), StringComparer.Ordinal);
			var merged = new List<LanAdvert>(own);
			merged.AddRange(found.Where(a => !ids.Contains(a.NodeId)));
			return merged;
		}
	}

	public void Close()
	{
		// The finder is stopped before the wrapped discovery closes.
		Finder.Stop();
		_inner.Close();
	}
}
