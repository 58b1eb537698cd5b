using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Core.Json;
using Garvora.Core.Platform;
using Garvora.Mail.Api;

namespace Garvora.Mail.Store;

/// <summary>Persisted list/body caches, their retention and wipe
/// controls.</summary>
public sealed record MailboxesSnapshot
{
    public MailboxList List { get; init; } = new();
    public DateTimeOffset SavedAt { get; init; }
}

/// <summary>One cached list: rows [0,100) with a cursor when the server
/// offered one, or an index cap.</summary>
public sealed record MailListSnapshot
{
    public string MailboxId { get; init; } = "";
    public string View { get; init; } = "";
    public IReadOnlyList<MailMessageMeta> Messages { get; init; } = [];
    public string? NextCursor { get; init; }
    public bool IndexCapped { get; init; }
    public DateTimeOffset SavedAt { get; init; }
}

public sealed record MailBodySnapshot
{
    public string MailboxId { get; init; } = "";
    public string Folder { get; init; } = "";
    public MailMessage Message { get; init; } = new();
    public DateTimeOffset SavedAt { get; init; }
}

public sealed record MailLocalDraft
{
    public string LocalId { get; init; } = "";
    public MailDraftInput Input { get; init; } = new();
    public string? ServerDraftId { get; init; }
    public bool Unsent { get; init; }
    public DateTimeOffset SavedAt { get; init; }
}

public sealed class MailCache
{
    public const int ListLimit = 100;
    public const int BodyLimit = 20;
    /// <summary>Seven days: a previously seen view keeps enough data for
    /// a short no-network revisit.</summary>
    public static readonly TimeSpan ListTtl = TimeSpan.FromDays(7);
    public const string KeyName = "mail-cache-key";

    private readonly string _root;
    private readonly ISecretStore _secrets;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private byte[]? _key;

    public MailCache(string root, ISecretStore secrets, Func<DateTimeOffset>? now = null)
    {
        _root = root;
        _secrets = secrets;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public static string DirectoryFor(AppDataLayout layout) => Path.Combine(layout.Root, "mail");
    /// <summary>The folder holding every cached file.</summary>
    public string Root => _root;

    public MailboxesSnapshot? ReadMailboxes() => Read<MailboxesSnapshot>(Path.Combine(_root, "mailboxes.bin"));

    public void WriteMailboxes(MailboxList list) =>
        Write(Path.Combine(_root, "mailboxes.bin"), new MailboxesSnapshot { List = list, SavedAt = _now() });

    /// <summary>The cached first page of a view, or null when absent or
    /// out of its retention window (which removes the file itself).</summary>
    public MailListSnapshot? ReadList(string mailboxId, string view)
    {
        var path = ListPath(mailboxId, view);
        var snapshot = Read<MailListSnapshot>(path);
        if (snapshot is null) return null;
        // Strictly greater, so a list exactly seven days old is still served.
        if (_now() - snapshot.SavedAt > ListTtl)
        {
            TryDelete(path);
            return null;
        }
        return snapshot;
    }

    public void WriteList(string mailboxId, string view, IEnumerable<MailMessageMeta> rows, string? nextCursor,
        bool indexCapped = false)
    {
        // One extra row is taken only to detect overflow. With 150 rows, 100 are stored and the
        // cursor is dropped, since it continues after the 150th row and would skip rows 100 to
        // 149.
        var page = rows.Take(ListLimit + 1).ToList();
        var over = page.Count > ListLimit;
        Write(ListPath(mailboxId, view), new MailListSnapshot
        {
            MailboxId = mailboxId,
            View = view,
            Messages = over ? page.Take(ListLimit).ToList() : page,
            NextCursor = over ? null : nextCursor,
            IndexCapped = indexCapped,
            SavedAt = _now()
        });
    }

    /// <summary>Apply one reconciliation change to every cached list of a
    /// mailbox: a changed row is replaced, a null result drops it, and an
    /// unchanged reference is left alone. Lists whose row set changed are
    /// rewritten; the rest are not touched at all.</summary>
    public void UpdateRows(string mailboxId, Func<MailMessageMeta, MailMessageMeta?> change)
    {
        foreach (var file in Files("lists"))
        {
            var snapshot = Read<MailListSnapshot>(file);
            if (snapshot is null || snapshot.MailboxId != mailboxId) continue;
            var edited = false;
            var rows = new List<MailMessageMeta>(snapshot.Messages.Count);
            foreach (var row in snapshot.Messages)
            {
                var next = change(row);
                // Only identity counts here. Returning an equal but new record still marks the
                // list edited, and a null result always does.
                if (!ReferenceEquals(next, row)) edited = true;
                if (next is not null) rows.Add(next);
            }
            // The with-copy keeps the original SavedAt, so a reconciliation rewrite does not
            // extend the list's retention window.
            if (edited) Write(file, snapshot with { Messages = rows });
        }
    }

    public MailBodySnapshot? ReadBody(string mailboxId, string folder, string messageId)
    {
        var path = BodyPath(mailboxId, folder, messageId);
        var snapshot = Read<MailBodySnapshot>(path);
        if (snapshot is not null) Touch(path, _now());
        return snapshot;
    }

    /// <summary>Store one body, evicting oldest-opened beyond the cap.</summary>
    public void WriteBody(string mailboxId, string folder, MailMessage message)
    {
        var path = BodyPath(mailboxId, folder, message.Meta.MessageId);
        Write(path, new MailBodySnapshot { MailboxId = mailboxId, Folder = folder, Message = message, SavedAt = _now() });
        // Write stamps the real clock, and this aligns the time with the injected one. ReadBody
        // does the same, so eviction follows last opening rather than saving.
        Touch(path, _now());
        // The cap is shared by all mailboxes and folders. With 21 bodies, the least recently
        // touched one is deleted, even when it belongs to another mailbox.
        var surplus = Files("bodies")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();
        foreach (var file in surplus.Skip(BodyLimit)) TryDelete(file.FullName);
    }

    /// <summary>Drop one cached body (a move removed its message).</summary>
    public void DeleteBody(string mailboxId, string folder, string messageId) =>
        TryDelete(BodyPath(mailboxId, folder, messageId));

    public IReadOnlyList<MailLocalDraft> LocalDrafts() =>
        Files("drafts").Select(Read<MailLocalDraft>).OfType<MailLocalDraft>().OrderBy(d => d.SavedAt).ToList();

    public MailLocalDraft SaveLocalDraft(MailDraftInput input, string? serverDraftId, bool unsent, string? localId = null)
    {
        var draft = new MailLocalDraft
        {
            LocalId = string.IsNullOrEmpty(localId) ? Guid.NewGuid().ToString("N") : localId!,
            Input = input,
            ServerDraftId = serverDraftId,
            Unsent = unsent,
            SavedAt = _now()
        };
        Write(DraftPath(draft.LocalId), draft);
        return draft;
    }

    public void DeleteLocalDraft(string localId) => TryDelete(DraftPath(localId));

    /// <summary>
    /// This counts files, so an unreadable draft still counts.
    /// </summary>
    public bool HasLocalDrafts => Files("drafts").Any();

    /// <summary>Expire lists older than the retention window (bodies have
    /// no age limit of their own).</summary>
    public void Sweep()
    {
        foreach (var file in Files("lists"))
        {
            var snapshot = Read<MailListSnapshot>(file);
            // A file that cannot be read is removed as well, including every file while no key is
            // stored.
            if (snapshot is null || _now() - snapshot.SavedAt > ListTtl) TryDelete(file);
        }
    }

    /// <summary>Revoke local read access by removing the key, then delete
    /// the cache bytes.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // The key goes first, so any file the directory delete fails to remove can no longer
            // be decrypted. The next Write makes a fresh key and repeats the wipe.
            _key = null;
            _secrets.Delete(KeyName);
            try { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private string ListPath(string mailboxId, string view) =>
        Path.Combine(_root, "lists", Hash("list", mailboxId, view) + ".bin");

    private string BodyPath(string mailboxId, string folder, string messageId) =>
        Path.Combine(_root, "bodies", Hash("body", mailboxId, folder, messageId) + ".bin");

    private string DraftPath(string localId) => Path.Combine(_root, "drafts", Hash("draft", localId) + ".bin");

    private static string Hash(params string[] parts) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001F', parts)))[..16]);

    private IEnumerable<string> Files(string sub)
    {
        var dir = Path.Combine(_root, sub);
        // The list is materialised so callers can write or delete while looping. Temporary files
        // end in .tmp and are not listed.
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.bin").ToList() : [];
    }

    /// <summary>The local encryption key. Creating a new key removes any
    /// cached bytes encrypted under a lost one; without create, a missing
    /// key yields an empty array.</summary>
    private byte[] Key(bool create)
    {
        lock (_gate)
        {
            if (_key is not null) return _key;
            var stored = _secrets.Read(KeyName);
            if (stored is not null)
            {
                try
                {
                    var decoded = Convert.FromBase64String(stored);
                    // A stored value that is not valid base64 or not 32 bytes counts as absent,
                    // and is replaced when create is set.
                    if (decoded.Length == 32) return _key = decoded;
                }
                catch (FormatException) { }
            }
            // Reads never create a key; the empty array tells Read to report a miss.
            if (!create) return [];
            var fresh = RandomNumberGenerator.GetBytes(32);
            _secrets.Write(KeyName, Convert.ToBase64String(fresh));
            // The new key is stored before the old files go. Write creates its directory only
            // after this returns, so the snapshot being written survives the wipe. Files left
            // under a lost key could never decrypt again.
            try { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return _key = fresh;
        }
    }

    /// <summary>A snapshot from disk, or null when missing or unreadable
    /// (a key that no longer decrypts also reads as missing).</summary>
    private T? Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            var key = Key(false);
            if (key.Length == 0) return null;
            var encrypted = File.ReadAllBytes(path);
            // Version 1: [0] version, [1..13) nonce, [13..29) tag, rest ciphertext.
            if (encrypted.Length < 29 || encrypted[0] != 1) return null;
            Span<byte> nonce = encrypted.AsSpan(1, 12);
            Span<byte> tag = encrypted.AsSpan(13, 16);
            Span<byte> cipher = encrypted.AsSpan(29);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(key, 16);
            // A wrong key, a changed byte or a file moved under another name throws
            // CryptographicException here, which is caught below as a miss.
            aes.Decrypt(nonce, cipher, tag, plain, Aad(path));
            return GarvoraJson.TryDeserialize<T>(Encoding.UTF8.GetString(plain), out var value)
                ? value
                : null;
        }
        catch (CryptographicException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Write atomically (temp file then move); file-system failures
    /// keep the previous file rather than throwing, because the cache is
    /// never required.</summary>
    private void Write<T>(string path, T value)
    {
        var key = Key(true);
        var plain = Encoding.UTF8.GetBytes(GarvoraJson.Serialize(value));
        // Layout as in Read: 1 version byte, 12 nonce bytes, 16 tag bytes, then ciphertext as long
        // as the plaintext.
        var encrypted = new byte[29 + plain.Length];
        encrypted[0] = 1;
        Span<byte> nonce = encrypted.AsSpan(1, 12);
        // A fresh random nonce for every write, because one key is used for all files.
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, encrypted.AsSpan(29), encrypted.AsSpan(13, 16), Aad(path));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            // Replacing by move keeps the previous file in place until the new one is complete.
            File.Move(temp, path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The authenticated data for a cache file: the encrypted
    /// payload is bound to its own file name, so moving an encrypted
    /// snapshot (e.g. a body) under another name fails to authenticate
    /// instead of decrypting.</summary>
    private static byte[] Aad(string path) => Encoding.UTF8.GetBytes(Path.GetFileName(path));

    private static void Touch(string path, DateTimeOffset at)
    {
        try { if (File.Exists(path)) File.SetLastWriteTimeUtc(path, at.UtcDateTime); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Decrypted attachment working files (open/save), kept for
/// 7 days and removed by a sweep after that.</summary>
public sealed class MailTempFiles
{
    public static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
    private readonly string _root;
    private readonly Func<DateTimeOffset> _now;

    public MailTempFiles(string root, Func<DateTimeOffset>? now = null)
    {
        _root = root;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public static string DefaultRoot(string app) => Path.Combine(Path.GetTempPath(), "Garvora", "mail", app);
    public string Root => _root;

    /// <summary>A private file path for one attachment, named by a hash of
    /// the message context and the attachment's stable identity (its index
    /// within the message) — never its display name.</summary>
    public string PathFor(string mailboxId, string folder, string messageId, int index, string name)
    {
        // The index, not the name, picks the folder, so two attachments sharing a name in one
        // message get separate files. The 12 bytes give 24 hex characters.
        var slot = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{mailboxId}\u001F{folder}\u001F{messageId}\u001F{index}"))[..12]);
        return Path.Combine(_root, slot, Logic.MailAttachmentRules.SafeFileName(name));
    }

    /// <summary>The cached working file when it exists and is fresh.</summary>
    public string? Existing(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // An empty file is treated as absent. A file exactly seven days old still counts as
            // fresh, and Sweep only deletes past that.
            return file.Exists && file.Length > 0 && _now() - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero) <= Ttl
                ? path
                : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Remove working files and their folders past the TTL.</summary>
    public void Sweep()
    {
        if (!Directory.Exists(_root)) return;
        foreach (var dir in Directory.EnumerateDirectories(_root).ToList())
        {
            foreach (var file in Directory.EnumerateFiles(dir).ToList())
            {
                try { if (_now() - new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero) > Ttl) File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // A folder is removed only once every file in it has gone.
            try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public void Clear()
    {
        try { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
