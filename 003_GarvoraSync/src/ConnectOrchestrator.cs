using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>En netadapter på værten: IPv4-adresse, prefixlængde (/24 = 24) og adaptertype.</summary>
public sealed record LanNetIface(string Addr, int Prefix, string Kind)
{
	/// <summary>Adaptertyper (afledt af <see cref="NetworkInterfaceType"/>).</summary>
	public const string Ethernet = "ethernet";
	public const string Wifi = "wifi";
	public const string Mobile = "mobile";
	public const string Vpn = "vpn";
	public const string Other = "other";

	/// <summary>Adapterens netværk som streng; falder tilbage til "adresse/prefix".</summary>
	public string NetworkKey => BridgeSearch.ScanRange(this)?.Item1 ?? Addr + "/" + Prefix.ToString(CultureInfo.InvariantCulture);

	/// <summary>Aktive IPv4-adresser på værten (adaptere der er oppe, ikke loopback),
	/// sorteret med Ethernet før Wifi før resten.</summary>
	public static IReadOnlyList<LanNetIface> Current()
	{
		var list = new List<LanNetIface>();
		try
		{
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up) continue;
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				// The kind is worked out once per adapter, so every IPv4 address on that adapter
				// shares it.
				var kind = KindOf(ni.NetworkInterfaceType);
				foreach (var ua in ni.GetIPProperties().UnicastAddresses)
				{
					// Only IPv4 addresses are kept; IPv6 addresses on the same adapter are
					// skipped.
					if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					if (IPAddress.IsLoopback(ua.Address)) continue;
					int prefix;
					try { prefix = ua.PrefixLength; }
					catch (Exception ex) when (ex is NotImplementedException or PlatformNotSupportedException) { prefix = 24; }
					list.Add(new LanNetIface(ua.Address.ToString(), prefix, kind));
				}
			}
		}
		catch (NetworkInformationException) { }
		// OrderBy is stable, so adapters of the same kind keep the order the system reported them
		// in.
		return list.OrderBy(i => i.Kind == Ethernet ? 0 : i.Kind == Wifi ? 1 : 2).ToList();
	}

	/// <summary>
	/// Any type not matched below counts as Other, and Other sorts with Mobile and Vpn after Wifi.
	/// </summary>
	internal static string KindOf(NetworkInterfaceType t) => t switch
	{
		NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
			or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
			or NetworkInterfaceType.GigabitEthernet => Ethernet,
		NetworkInterfaceType.Wireless80211 => Wifi,
		NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => Mobile,
		NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => Vpn,
		_ => Other,
	};
}

/// <summary>Et mDNS-hint: adressen, om den annoncerer en bridge, og om tagget matcher.</summary>
public sealed record BridgeMdnsHint(string Addr, bool Bridge, bool TagMatch);

/// <summary>Søgningens input for én adapter.</summary>
public sealed record BridgeSearchInput(LanNetIface Iface, IReadOnlyList<string> Sticky,
    IReadOnlyList<BridgeMdnsHint> Mdns, IReadOnlyList<string> Registry,
    long? LastScanAtMs, long NowMs, bool? KnownBridge = null)
{
	/// <summary>Om en bridge er kendt: <see cref="KnownBridge"/> hvis sat, ellers om der
	/// findes sticky- eller registry-adresser.</summary>
	public bool Known => KnownBridge ?? (Sticky.Count > 0 || Registry.Count > 0);
}
