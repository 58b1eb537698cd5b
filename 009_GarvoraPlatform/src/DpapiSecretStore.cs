/*
 * Stores per-user secret strings as files encrypted with Windows DPAPI under the current-user
 * scope, one ".bin" file per name in a single directory. Read, Write and Delete resolve names
 * through PathOf, which rejects invalid names before any file access. All file access is
 * serialized on one lock. Write encrypts outside the lock, and a null value deletes the secret.
 * Read returns null when the file is missing, cannot be decrypted or cannot be read.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garvora.Core.Platform;

namespace Garvora.Platform;

/// <summary>
/// Секреты (логин/пароль учёток) в файлах под DPAPI текущего пользователя:
/// ключ недоступен другим пользователям Windows.
/// Имена секретов ограничены алфавитом a-z0-9._- (§2.5).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class DpapiSecretStore : ISecretStore
{
    private readonly string _dir;
    /// <summary>
    /// Reads must use the same entropy as the write did, so a store built with a different app
    /// string cannot decrypt these files and its Read returns null.
    /// </summary>
    private readonly byte[] _entropy;
    private readonly object _lock = new();

    public DpapiSecretStore(string directory, string app)
    {
        _dir = directory;
        // Entropy привязывает секрет к приложению; это не пароль (тот в DPAPI-ключе пользователя).
        _entropy = Encoding.UTF8.GetBytes("garvora-" + app + "-secrets-v1");
    }

    /// <summary>Хранилище секретов приложения по его AppDataLayout.</summary>
    public static DpapiSecretStore For(AppDataLayout layout, string app) =>
        new(layout.Secrets, app);

    public string? Read(string name)
    {
        var path = PathOf(name);
        lock (_lock)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), _entropy,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                // Файл не расшифровать этим пользователем/ключом — считаем
                // секрет утраченным.
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public void Write(string name, string? value)
    {
        if (value is null) { Delete(name); return; }
        var path = PathOf(name);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), _entropy,
            DataProtectionScope.CurrentUser);
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            // The bytes go to the temporary name first, and the target is replaced only after they
            // are fully written.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
        }
    }

    public void Delete(string name)
    {
        lock (_lock) File.Delete(PathOf(name));
    }

    public void Clear()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_dir)) return;
            // This removes only files ending in ".bin", so stray ".tmp" files are kept.
            foreach (var f in Directory.EnumerateFiles(_dir, "*.bin")) File.Delete(f);
        }
    }

    private string PathOf(string name)
    {
        if (!SafeName().IsMatch(name))
        {
            throw new ArgumentException(
                $"Недопустимое имя секрета: '{name}'", nameof(name));
        }
        return Path.Combine(_dir, name + ".bin");
    }

    /// <summary>
    /// Names are 1 to 64 characters and start with a letter or digit. For example, "mail.user-1"
    /// passes, while ".x", "A" and "../x" throw, so no separator or leading dot reaches
    /// Path.Combine.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$")]
    private static partial Regex SafeName();
}
