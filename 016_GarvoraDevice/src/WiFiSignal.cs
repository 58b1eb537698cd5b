namespace Garvora.Device;

using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

/// <summary>Samples the uplink's Wi-Fi RSSI (dBm) on a timer and
/// publishes a weak/ok state with hysteresis. Platform readers:
/// Windows native WLAN_CONNECTION_ATTRIBUTES (quality% → dBm);
/// Linux /proc/net/wireless.
/// No Wi-Fi (no adapter / wired uplink) reads as null.</summary>
public sealed class WifiSignalMonitor : IDisposable
{
	private readonly Func<int?> _read;
	private readonly TimeProvider _time;
	private ITimer? _timer;
	private readonly WifiSignalLogic _logic = new();
	private readonly object _lock = new();

	/// <summary>Current Wi-Fi RSSI in dBm; null when the uplink is
	/// not Wi-Fi (or unreadable).</summary>
	public int? Rssi { get; private set; }
	public StateCell<bool> Weak { get; } = new(false);
	public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

	public WifiSignalMonitor(Func<int?>? read = null, TimeProvider? time = null)
	{
		_read = read ?? WifiSignalSources.Read;
		_time = time ?? TimeProvider.System;
	}

	public void Start()
	{
		lock (_lock)
		{
			// The first sample runs at once; calling Start again keeps the existing timer.
			_timer ??= _time.CreateTimer(
				_ => Sample(), null, TimeSpan.Zero, PollInterval);
		}
	}

	public void Stop()
	{
		lock (_lock)
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	public void Dispose() => Stop();

	public void Sample()
	{
		int? rssi;
		// Any reader failure is treated as no Wi-Fi, which clears the weak state.
		try { rssi = _read(); }
		catch { rssi = null; }

		// The timer callback and direct calls can overlap; the lock keeps Rssi, the hysteresis
		// state and Weak updated together.
		lock (_lock)
		{
			Rssi = rssi;
			var weak = _logic.Update(rssi, _time.GetUtcNow().ToUnixTimeMilliseconds());
			// Assigning only on change avoids republishing an unchanged state every poll.
			if (Weak.Value != weak) Weak.Value = weak;
		}
	}
}

/// <summary>Pure weak-signal hysteresis: weak needs rssi ≤ weakDbm
/// continuously for weakForMs; recovery needs rssi ≥ okDbm
/// continuously for okForMs. dbm == null (not Wi-Fi / unreadable)
/// clears everything.</summary>
public sealed class WifiSignalLogic(
	int weakDbm = -75, int okDbm = -68, long weakForMs = 20_000, long okForMs = 10_000)
{
	private bool _weak;
	private long? _belowSince, _aboveSince;

	public bool Update(int? dbm, long nowMs)
	{
		if (dbm is null)
		{
			// Losing Wi-Fi clears weak immediately, without the recovery delay.
			_weak = false;
			_belowSince = _aboveSince = null;
			return false;
		}
		if (dbm <= weakDbm)
		{
			_aboveSince = null;
			_belowSince ??= nowMs;
			// With the 10 s poll, weak is set on the third consecutive low sample: the first
			// starts the timer at 0, the third sees 20 000 ms.
			if (nowMs - _belowSince >= weakForMs) _weak = true;
		}
		else if (dbm >= okDbm)
		{
			_belowSince = null;
			_aboveSince ??= nowMs;
			// Recovery takes two consecutive good samples 10 s apart at the default poll rate.
			if (nowMs - _aboveSince >= okForMs) _weak = false;
		}
		else
		{
			// A reading between the two thresholds resets both timers, so weak or recovered must
			// each be held without a gap in the dead band.
			_belowSince = _aboveSince = null;
		}
		return _weak;
	}
}

/// <summary>Platform readers returning the Wi-Fi RSSI in dBm, or
/// null when no Wi-Fi. Never throws.</summary>
public static class WifiSignalSources
{
	public static int? Read()
	{
		try
		{
			// A wired uplink with a gateway means Wi-Fi is not the uplink, so no RSSI is reported
			// even if a radio is associated.
			if (WiredUplink()) return null;
			if (OperatingSystem.IsWindows()) return WindowsWlan.ConnectedQuality() is { } q ? QualityToDbm(q) : null;
			if (OperatingSystem.IsLinux() && File.Exists("/proc/net/wireless"))
				return ParseProcNetWireless(File.ReadAllText("/proc/net/wireless"));
		}
		catch
		{
			// fall through: treat as unknown
		}
		return null;
	}

	/// <summary>Wi-Fi signal quality % (0–100) → dBm. Standard
	/// mapping: 100 = −50 dBm, 0 = −100 dBm.</summary>
	public static int QualityToDbm(int quality) => Math.Clamp(quality, 0, 100) / 2 - 100;

	/// <summary>Parses /proc/net/wireless for the first wireless
	/// link's signal level (third value of the row). Level is
	/// usually in dBm; some drivers enable /proc scaling and report
	/// 0–255.</summary>
	public static int? ParseProcNetWireless(string text)
	{
		// Lines without a colon after the headers, such as the trailing empty line, are skipped
		// below.
		foreach (var raw in text.Split('\n').Skip(2)) // two header lines
		{
			var colon = raw.IndexOf(':');
			if (colon < 0) continue;
			var fields = raw[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (fields.Length < 3) continue;
			var tok = fields[2].TrimEnd('.');
			if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
				continue;
			// A trailing dot was trimmed above; "-61." parses to −61 and the fraction, if any, is
			// truncated.
			var dbm = (int)level;
			// A scaled reading arrives as an unsigned byte, so values from 129 up map to
			// negatives; 200 becomes −56.
			if (dbm > 0 && dbm >= 129) dbm -= 256; // scaled byte → negative dBm
			// Zero, positive and out-of-range levels are skipped in favour of a later row, so an
			// unassociated first interface does not report a signal.
			if (dbm is >= -126 and <= -1) return dbm; // skip unassociated 0
		}
		return null;
	}

	/// <summary>True when an Ethernet-type adapter is operationally
	/// up with an IPv4 gateway.</summary>
	public static bool WiredUplink()
	{
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up) continue;
			switch (nic.NetworkInterfaceType)
			{
				case NetworkInterfaceType.Ethernet:
				case NetworkInterfaceType.Ethernet3Megabit:
				case NetworkInterfaceType.FastEthernetT:
				case NetworkInterfaceType.FastEthernetFx:
				case NetworkInterfaceType.GigabitEthernet:
					// Some Linux wireless adapters report an Ethernet type; a wireless directory
					// in sysfs excludes them.
					if (OperatingSystem.IsLinux() &&
						Directory.Exists($"/sys/class/net/{nic.Name}/wireless"))
						continue; // wireless adapter reported as Ethernet
					try
					{
						var gateways = nic.GetIPProperties().GatewayAddresses;
						if (gateways.Any(g =>
							g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
							!g.Address.Equals(System.Net.IPAddress.Any)))
							return true;
					}
					catch { }
					break;
			}
		}
		return false;
	}

	private static class WindowsWlan
	{
		private const int StateConnected = 1;
		private const int OpcodeCurrentConnection = 7;
		private const int InterfaceInfoSize = 532;
		private const int SignalQualityOffset = 576; // wlanAssociationAttributes.wlanSignalQuality

		[DllImport("wlanapi.dll")]
		private static extern int WlanOpenHandle(
			uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);
		[DllImport("wlanapi.dll")]
		private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);
		[DllImport("wlanapi.dll")]
		private static extern int WlanEnumInterfaces(
			IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);
		[DllImport("wlanapi.dll")]
		private static extern int WlanQueryInterface(
			IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved,
			out int dataSize, out IntPtr data, IntPtr opcodeValueType);
		[DllImport("wlanapi.dll")]
		private static extern void WlanFreeMemory(IntPtr memory);

		/// <summary>Connection Quality (0–100) of the connected
		/// interface, read from WLAN_CONNECTION_ATTRIBUTES
		/// (wlanSignalQuality @576).</summary>
		public static int? ConnectedQuality()
		{
			if (WlanOpenHandle(2, IntPtr.Zero, out _, out var client) != 0) return null;
			var list = IntPtr.Zero;
			try
			{
				if (WlanEnumInterfaces(client, IntPtr.Zero, out list) != 0 || list == IntPtr.Zero)
					return null;
				var count = Marshal.ReadInt32(list);
				for (var i = 0; i < count; i++)
				{
					// The list starts with two 4-byte counters, then fixed-size entries; the
					// connection state sits after the 16-byte GUID and a 512-byte description.
					var entry = list + 8 + i * InterfaceInfoSize;
					if (Marshal.ReadInt32(entry + 16 + 512) != StateConnected) continue;
					var guid = Marshal.PtrToStructure<Guid>(entry);
					if (WlanQueryInterface(client, ref guid, OpcodeCurrentConnection, IntPtr.Zero,
						    out var size, out var data, IntPtr.Zero) != 0)
						continue;
					try
					{
						// The size check keeps the read inside the buffer the call returned.
						if (size >= SignalQualityOffset + 4)
							return Marshal.ReadInt32(data + SignalQualityOffset);
					}
					finally { WlanFreeMemory(data); }
				}
				return null;
			}
			finally
			{
				if (list != IntPtr.Zero) WlanFreeMemory(list);
				WlanCloseHandle(client, IntPtr.Zero);
			}
		}
	}
}
