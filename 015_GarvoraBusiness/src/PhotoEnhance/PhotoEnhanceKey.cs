/*
 * Turns a photo reference into a colon-joined storage key and back, and compares two references.
 * Of normalizes the reference before joining, while Parse checks the part count, subject kind and
 * each id, returning null for any key that fails.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvora.Business.PhotoEnhance;

/// <summary>Storage id ("<kind>:<subject>:<photo>[:<location>]").</summary>
public static partial class PhotoEnhanceKey
{
    /// <summary>
    /// Ids start with a letter or digit and run 1 to 96 characters with no colon, so keys split
    /// cleanly.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,95}$")]
    private static partial Regex IdRe();

    public static bool IsId(string s) => IdRe().IsMatch(s) && !s.Contains("..", System.StringComparison.Ordinal);

    public static string Of(PhotoEnhancePhotoRef p)
    {
        var n = PhotoEnhanceWire.Normalize(p);
        return n.LocationId == null ? $"{n.SubjectKind}:{n.SubjectId}:{n.PhotoId}" : $"{n.SubjectKind}:{n.SubjectId}:{n.PhotoId}:{n.LocationId}";
    }

    public static PhotoEnhancePhotoRef? Parse(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var parts = key.Split(':');
        // Three parts mean no location, and four carry one.
        if (parts.Length is < 3 or > 4) return null;
        if (!PhotoEnhanceContract.Subject.All.Contains(parts[0])) return null;
        if (!IsId(parts[1]) || !IsId(parts[2]) || (parts.Length == 4 && !IsId(parts[3]))) return null;
        return new PhotoEnhancePhotoRef { SubjectKind = parts[0], SubjectId = parts[1], PhotoId = parts[2], LocationId = parts.Length == 4 ? parts[3] : null };
    }

    /// <summary>
    /// Matches kind, subject and photo, treating a blank photo id as "main"; location is not
    /// compared.
    /// </summary>
    public static bool Same(PhotoEnhancePhotoRef? a, PhotoEnhancePhotoRef? b)
        => a != null && b != null && a.SubjectKind == b.SubjectKind && a.SubjectId == b.SubjectId
           && (string.IsNullOrWhiteSpace(a.PhotoId) ? "main" : a.PhotoId) == (string.IsNullOrWhiteSpace(b.PhotoId) ? "main" : b.PhotoId);
}
