using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>A file the user picked to attach: its name and size, before any upload.</summary>
public sealed record MailPickedFile(string Name, long Size);

/// <summary>
/// The outgoing attachment limits the server enforces, checked before an upload so the
/// composer can refuse at once. The codes are those of <see cref="MailErrors.Known"/>.
/// </summary>
public static class MailAttachmentRules
{
    public const int MaxFiles = 10;
    public const long MaxFileBytes = 20L * 1024 * 1024;
    public const long MaxTotalBytes = 25L * 1024 * 1024;

    /// <summary>Types a recipient's client would run rather than open.</summary>
    private static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".vbs", ".js", ".jse", ".ps1", ".jar", ".cpl", ".lnk",
    };

    private static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf", [".zip"] = "application/zip", [".txt"] = "text/plain",
        [".csv"] = "text/csv", [".html"] = "text/html", [".htm"] = "text/html",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".heic"] = "image/heic",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".eml"] = "message/rfc822", [".mp4"] = "video/mp4", [".mp3"] = "audio/mpeg",
    };

    /// <summary>
    /// The first rule a new batch breaks next to the files already attached, or null when it fits:
    /// an empty or blocked or oversized file, then the count, then the total.
    /// </summary>
    public static string? Validate(IEnumerable<MailPickedFile> current, IEnumerable<MailPickedFile> batch)
    {
        var have = current.ToList();
        var add = batch.ToList();
        foreach (var f in add)
        {
            if (f.Size <= 0) return "attachment_empty";
            if (Blocked.Contains(Path.GetExtension(f.Name))) return "attachment_type_blocked";
            if (f.Size > MaxFileBytes) return "attachment_too_large";
        }
        if (have.Count + add.Count > MaxFiles) return "attachments_too_many";
        if (have.Concat(add).Sum(f => f.Size) > MaxTotalBytes) return "attachments_total_too_large";
        return null;
    }

    /// <summary>Whether a message's attachments can travel on in a forward.</summary>
    public static bool FitsForward(IReadOnlyList<MailAttachment> attachments) =>
        attachments.Count <= MaxFiles && attachments.Sum(a => a.Size) <= MaxTotalBytes;

    /// <summary>The MIME type a file name implies; octet-stream when unknown.</summary>
    public static string MimeOf(string? name) =>
        Mimes.TryGetValue(Path.GetExtension(name ?? ""), out var mime) ? mime : "application/octet-stream";

    /// <summary>A name safe on every file system: no path or reserved characters, never empty.</summary>
    public static string SafeFileName(string? name)
    {
        var chars = (name ?? "").Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim().Trim('.', ' ');
        if (safe.Length > 120) safe = safe[^120..];
        return safe.Length == 0 ? "file" : safe;
    }
}
