namespace Garvora.Platform.Resources;

/// <summary>
/// Источник наблюдаемых фактов о ресурсах Windows.
/// </summary>
public interface IWindowsResourceSource
{
    /// <summary>
    /// Memory, Volume and Storage always return a value. Every other probe uses null for
    /// unavailable.
    /// </summary>
    WindowsMemoryStatus Memory();
    /// <summary>Лимит job-объекта по памяти; null — недоступно.</summary>
    long? JobMemoryLimitBytes();
    /// <summary>Лимит памяти процесса; null — недоступно.</summary>
    long? ProcessMemoryLimitBytes();
    /// <summary>Сигнал нехватки памяти; null — недоступно.</summary>
    bool? LowMemorySignaled();
    /// <summary>Handle уведомления о нехватке памяти; null — handle недоступен.</summary>
    System.Threading.WaitHandle? LowMemoryHandle { get; }
    /// <summary>Логических процессоров; null — API не сообщил.</summary>
    int? LogicalCores();
    /// <summary>Эффективное число ядер; null — недоступно.</summary>
    int? EffectiveCores();
    /// <summary>null — SYSTEM_POWER_STATUS недоступен.</summary>
    WindowsPowerStatus? Power();
    WindowsVolumeFacts Volume(string path);
    /// <summary>
    /// Volume accepts any path, while Storage takes a volume root such as C:\.
    /// </summary>
    WindowsStorageFacts Storage(string volumeRoot);
}

/// <summary>
/// The implicit values 0–6 follow the order of Win32 GetDriveType results.
/// </summary>
public enum WindowsDriveType
{
    Unknown,
    NoRootDir,
    Removable,
    Fixed,
    Remote,
    CdRom,
    RamDisk
}
