using Garvora.Core.Resources;

namespace Garvora.Platform.Resources;

/// <summary>Снимает показатели окружения точнее кадров.</summary>
/// <remarks>Тип накопителя запрашивается у Storage дорогой цепочкой, поэтому результат кэшируется по корню
/// тома до сброса: частый вызов приморозил бы поток выборщика почти на каждом снимке.</remarks>
public sealed class WindowsResourceProbe
{
	/// <summary>
	/// Storage answers are cached per volume root, case-insensitively, until ForgetDiskKinds clears
	/// them.
	/// </summary>
	private readonly IWindowsResourceSource _src;
	private readonly Dictionary<string, (DiskKind Kind, int? Bus)> _diskKinds =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly object _lock = new();
	private long _storageQueries;

	/// <summary>Держит источник платформы, папку, чей том опрашивается, и счётчик запросов к Storage.</summary>
	/// <param name="source">Источник платформки.</param>
	/// <param name="cacheDirectory">Папка, чей том опрашивается.</param>
	public WindowsResourceProbe(IWindowsResourceSource source, string cacheDirectory)
	{
		_src = source;
		_cacheDirectory = cacheDirectory;
	}

	/// <summary>Источник платформки.</summary>
	public IWindowsResourceSource Source => _src;

	/// <summary>Запросы к Storage на рынке дисков.</summary>
	public long StorageQueries => Interlocked.Read(ref _storageQueries);

	/// <summary>Сбрасывает рынок дисков, чтобы очередной снимок заново спросил Storage.</summary>
	public void ForgetDiskKinds()
	{
		lock (_lock) _diskKinds.Clear();
	}

	/// <summary>Снимок со всей оценкой территории: фактами и выводами.</summary>
	/// <param name="elapsedMs">Монотонное время на входе.</param>
	/// <param name="render">Ускорение отрисовки.</param>
	/// <param name="lifecycle">Жизненный цикл.</param>
	/// <param name="queryStorage">Опрашивать ли Storage, если тип тома ещё не известен.</param>
	/// <param name="now">Момент прогона без окружения.</param>
	public WindowsResourceSample Sample(long elapsedMs, WindowsRenderFacts render,
		WindowsLifecycle lifecycle, bool queryStorage = true, DateTimeOffset? now = null)
	{
		var memory = Try(_src.Memory);
		long? job = Positive(Try(_src.JobMemoryLimitBytes));
		long? process = Positive(Try(_src.ProcessMemoryLimitBytes));
		bool? low = Try(_src.LowMemorySignaled);

		long? physical = Positive(memory?.TotalPhysBytes);
		// The job limit replaces physical memory only when it is smaller or physical is unknown.
		// For example, job 4 GiB and physical 16 GiB gives 4 GiB, while job 32 GiB gives 16 GiB.
		var effective = job is > 0 && (physical is null || job < physical) ? job : physical;
		// Zero available memory is kept, unlike the Positive fields. Only a negative value becomes
		// unknown.
		long? available = memory is { AvailPhysBytes: >= 0 } ? memory.AvailPhysBytes : null;
		string? source;
		// Available memory is capped at the effective limit, so 10 GiB free inside a 4 GiB job
		// counts as 4 GiB.
		var pressure = WindowsResourceRules.Pressure(low, effective ?? physical,
			available is { } a && effective is { } e ? Math.Min(a, e) : available, out source);

		(bool? onBattery, bool? saver, int? batteryPercent) =
			WindowsResourceRules.Power(Try<WindowsPowerStatus?>(_src.Power));

		var volume = Try(() => _src.Volume(_cacheDirectory));
		(DiskKind kind, int? bus) = volume is null ? (DiskKind.Unknown, null) : DiskKindOf(volume, queryStorage);

		var snapshot = new DeviceResourceSnapshot
		{
			Platform = "windows",
			ElapsedMs = elapsedMs,
			SampledAtUtc = now ?? DateTimeOffset.UtcNow,
			PhysicalBytes = physical,
			EffectiveLimitBytes = effective,
			AvailableBytes = available,
			Pressure = pressure,
			ProcessBudgetBytes = process,
			LogicalCores = PositiveInt(Try(_src.LogicalCores)),
			EffectiveCores = PositiveInt(Try(_src.EffectiveCores)),
			Thermal = ThermalState.Unknown,
			DiskCapacityBytes = Positive(volume?.CapacityBytes),
			DiskFreeBytes = volume?.FreeBytes is >= 0 and { } f ? f : null,
			DiskKind = kind,
			Render = render.Acceleration,
			OnBattery = onBattery,
			LowPowerMode = saver,
			Foreground = lifecycle.Foreground,
			Suspended = lifecycle.Suspended,
			ResumedAtElapsedMs = lifecycle.ResumedAtElapsedMs,
		};
		var facts = new WindowsResourceFacts
		{
			MemoryLoadPercent = memory?.LoadPercent is >= 0 and <= 100 ? memory.LoadPercent : null,
			LowMemory = low,
			PressureSource = source,
			JobMemoryLimitBytes = job,
			CacheVolumeRoot = volume?.Root,
			CacheFileSystem = volume?.FileSystem,
			CacheDriveType = volume?.DriveType ?? WindowsDriveType.Unknown,
			CacheBusType = bus,
			Render = render,
			BatteryPercent = batteryPercent,
		};
		return new WindowsResourceSample(snapshot, facts);
	}

	private (DiskKind Kind, int? Bus) DiskKindOf(WindowsVolumeFacts volume, bool queryStorage)
	{
		// Removable, network and RAM disks are classified from the drive type alone. They never
		// reach Storage or the cache.
		if (volume.DriveType is WindowsDriveType.Removable or WindowsDriveType.Remote
			or WindowsDriveType.RamDisk)
			return (WindowsResourceRules.ClassifyDisk(volume.DriveType, null), null);

		// The cache is checked before queryStorage, so a kind that is already known is returned
		// even when queries are not allowed.
		lock (_lock)
			if (_diskKinds.TryGetValue(volume.Root, out var hit))
				return hit;
		// Без разрешения на Storage снимок остаётся дешёвым и отдаёт неизвестный тип, ничего не кэшируя.
		if (!queryStorage)
			return (DiskKind.Unknown, null);

		// This counts attempts, including failed ones. A failed query still caches its result
		// (storage null) until the next reset.
		Interlocked.Increment(ref _storageQueries);
		var storage = Try(() => _src.Storage(volume.Root));
		var result = (WindowsResourceRules.ClassifyDisk(volume.DriveType, storage), storage?.BusType);
		// The lock is not held around the Storage call, so two samples may both query one root.
		// The last write wins.
		lock (_lock)
			_diskKinds[volume.Root] = result;
		return result;
	}

	private static T? Try<T>(Func<T> read)
	{
		try { return read(); }
		catch (Exception ex) when (ex is not OutOfMemoryException) { return default; }
	}

	/// <summary>
	/// Zero and negative values become unknown.
	/// </summary>
	private static long? Positive(long? v) => v is > 0 ? v : null;
	private static int? PositiveInt(int? v) => v is > 0 ? v : null;

	private readonly string _cacheDirectory;
}
