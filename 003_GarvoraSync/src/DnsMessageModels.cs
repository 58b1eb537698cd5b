using System.Net;

namespace Garvora.Sync
{
	/// <summary>
	/// A question carried in a DNS query (RFC 1035). For mDNS the top bit of the class
	/// field is the QU flag — "unicast response requested".
	/// </summary>
	public sealed record DnsQuestion(string Name, ushort Type, bool UnicastResponse = false, ushort Class = 1);

	/// <summary>
	/// One DNS resource record. Only the fields relevant to <see cref="Type"/> are set:
	/// Target for PTR/SRV, Port/Priority/Weight for SRV, Txt for TXT, Address for A/AAAA,
	/// Raw for anything else.
	/// </summary>
	public sealed record DnsRecord
	{
		public required string Name { get; init; }
		public required ushort Type { get; init; }
		public const ushort TypeA = DnsWire.TypeA, TypePtr = DnsWire.TypePtr, TypeTxt = DnsWire.TypeTxt, TypeAaaa = DnsWire.TypeAaaa, TypeSrv = DnsWire.TypeSrv;
		public ushort Class { get; init; } = DnsWire.ClassIn;
		public bool CacheFlush { get; init; }
		public uint Ttl { get; init; }

		/// <summary>Target host (PTR, SRV).</summary>
		public string? Target { get; init; }
		public ushort Priority { get; init; }
		public ushort Weight { get; init; }
		public ushort Port { get; init; }
		/// <summary>TXT character-strings.</summary>
		public IReadOnlyList<byte[]> Txt { get; init; } = Array.Empty<byte[]>();
		/// <summary>A or AAAA address.</summary>
		public IPAddress? Address { get; init; }
		/// <summary>Raw RDATA, for record types we do not interpret.</summary>
		public byte[] Raw { get; init; } = Array.Empty<byte>();

		public static DnsRecord Ptr(string name, string target, uint ttl) => new()
		{
			Name = name,
			Type = DnsWire.TypePtr,
			Target = target,
			Ttl = ttl
		};

		/// <summary>
		/// SRV and the other unique records default to cache-flush; Ptr never sets it.
		/// </summary>
		public static DnsRecord Srv(string name, string target, ushort port, uint ttl, bool flush = true) => new()
		{
			Name = name,
			Type = DnsWire.TypeSrv,
			Target = target,
			Port = port,
			Ttl = ttl,
			CacheFlush = flush
		};

		public static DnsRecord TxtOf(
			string name,
			IEnumerable<KeyValuePair<string, string?>> pairs,
			uint ttl,
			bool flush = true)
		{
			// A null value emits the bare key with no '=', which TxtMap reads back as a null
			// value; an empty value emits "key=" and reads back as "".
			var strings = pairs
				.Select(kv => System.Text.Encoding.UTF8.GetBytes(
					kv.Value is null ? kv.Key : $"{kv.Key}={kv.Value}"))
				.ToList();
			// An empty pair list still yields one zero-length string, so the record always carries
			// at least one character-string; TxtMap skips it when reading back.
			if (strings.Count == 0) strings.Add([]);
			return new DnsRecord
			{
				Name = name,
				Type = DnsWire.TypeTxt,
				Txt = strings,
				Ttl = ttl,
				CacheFlush = flush
			};
		}

		public static DnsRecord Addr(string name, IPAddress address, uint ttl, bool flush = true) => new()
		{
			Name = name,
			Type = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
				? DnsWire.TypeAaaa
				: DnsWire.TypeA,
			Address = address,
			Ttl = ttl,
			CacheFlush = flush
		};

		/// <summary>
		/// Interprets TXT strings as key=value pairs (case-insensitive keys). A string
		/// without '=' becomes a key with a null value; the first occurrence of a key wins.
		/// </summary>
		public IReadOnlyDictionary<string, string?> TxtMap()
		{
			var map = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
			foreach (var t in Txt)
			{
				if (t.Length == 0) continue;
				var s = System.Text.Encoding.UTF8.GetString(t);
				// Only the first '=' splits, so "a=b=c" maps key "a" to "b=c".
				var eq = s.IndexOf('=', StringComparison.Ordinal);
				var key = eq < 0 ? s : s[..eq];
				// A string starting with '=' has no key and is dropped.
				if (key.Length == 0) continue;
				// TryAdd keeps the first occurrence, so a repeated key differing only in case
				// never overwrites an earlier one.
				map.TryAdd(key, eq < 0 ? null : s[(eq + 1)..]);
			}
			return map;
		}
	}
}
