using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garvora.Platform;

/// <summary>
/// Идентичность пакета текущего процесса: полное имя и PackageFamilyName
/// (SPEC-ADDENDUM §2.9, §26.2).
/// </summary>
public sealed record PackageIdentity(string? FullName, string? FamilyName)
{
    /// <summary>Пакета нет — неупакованный запуск.</summary>
    public static PackageIdentity Unpackaged { get; } = new(null, null);

    public bool IsPackaged => FamilyName is not null;
}

/// <summary>
/// Базовые каталоги §2.2: под MSIX — ApplicationData.LocalFolder, без пакета —
/// переменная GARVORA_DATA_ROOT (тесты/портативная отладка) или %LOCALAPPDATA%.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public static partial class WindowsAppPaths
{
    /// <summary>Переменная окружения с корнем данных для неупакованного запуска.</summary>
    public const string DataRootVariable = "GARVORA_DATA_ROOT";

    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;

    [LibraryImport("kernel32.dll")]
    private static unsafe partial int GetCurrentPackageFullName(uint* packageFullNameLength, char* packageFullName);

    [LibraryImport("kernel32.dll")]
    private static unsafe partial int GetCurrentPackageFamilyName(uint* packageFamilyNameLength, char* packageFamilyName);

    /// <summary>Каталог %LOCALAPPDATA% текущего пользователя.</summary>
    public static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Корень для платформенных путей. Под MSIX — ApplicationData.LocalFolder (§2.2.2).
    /// Иначе — значение переменной окружения, а если она пуста — %LOCALAPPDATA%.
    /// </summary>
    public static string BaseDirectory
    {
        get
        {
            if (Package().IsPackaged) return Windows.Storage.ApplicationData.Current.LocalFolder.Path;

            var variable = Environment.GetEnvironmentVariable(DataRootVariable);
            return string.IsNullOrEmpty(variable) ? LocalAppData : variable;
        }
    }

    /// <summary>Layout данных приложения по корню + создание каталогов.</summary>
    public static Core.Platform.AppDataLayout For(string app) =>
        Core.Platform.AppDataLayout.For(BaseDirectory, app).Ensure();

    /// <summary>
    /// PackageIdentity текущего процесса через GetCurrentPackageFullName/
    /// GetCurrentPackageFamilyName; без пакета — <see cref="PackageIdentity.Unpackaged"/>.
    /// </summary>
    public static unsafe PackageIdentity Package()
    {
        var full = Query(GetCurrentPackageFullName);
        var family = Query(GetCurrentPackageFamilyName);
        return family is null ? PackageIdentity.Unpackaged : new(full, family);
    }

    private static unsafe string? Query(PackageQuery query)
    {
        uint length = 0;
        if (query(&length, null) != ErrorInsufficientBuffer || length == 0)
        {
            return null;
        }
        var buffer = new char[length];
        fixed (char* ptr = buffer)
        {
            if (query(&length, ptr) != ErrorSuccess) return null;
        }
        return new string(buffer, 0, (int)Math.Max(0, length - 1));
    }

    private unsafe delegate int PackageQuery(uint* length, char* buffer);
}
