namespace Garvora.Platform;

/// <summary>
/// Классификация способа установки по PackageFamilyName (SPEC-ADDENDUM §2.9).
/// Чистая функция без WinRT. Хэш издателя сверяется ЖЁСТКО, чтобы sideload-сборка
/// с тем же именем пакета не считалась Store-сборкой.
/// </summary>
public static class InstallChannels
{
    /// <summary>
    /// Проверочный хэш Microsoft-издателя Store-сборки.
    /// </summary>
    public const string StorePublisherHash = "ktmq348m0r008";

    /// <summary>
    /// Store-сборка — имя пакета приложения (до последнего подчёркивания в PFN) +
    /// знак подчёркивания + <strong>только</strong> проверочный хэш Microsoft-
    /// издателя. Любой иной хэш (sideload с тем же именем, но произвольный
    /// сертификат) — sideload.
    /// </summary>
    public static InstallChannel Classify(string? packageFamilyName)
    {
        if (string.IsNullOrWhiteSpace(packageFamilyName)) return InstallChannel.Unpackaged;
        var underscore = packageFamilyName.LastIndexOf('_');
        if (underscore <= 0 || underscore == packageFamilyName.Length - 1)
        {
            return InstallChannel.Sideload;
        }
        var publisherHash = packageFamilyName[(underscore + 1)..];
        return string.Equals(publisherHash, StorePublisherHash, StringComparison.OrdinalIgnoreCase)
            ? InstallChannel.Store
            : InstallChannel.Sideload;
    }

    /// <summary>Самообновление только в неупакованном канале.</summary>
    public static bool SelfUpdates(InstallChannel channel) => channel == InstallChannel.Unpackaged;
}
