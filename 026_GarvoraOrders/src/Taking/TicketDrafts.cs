using System.Linq;

namespace Garvora.Orders.Taking;

/// <summary>
/// Taslak dosyasının kuralları — yolu, bayatlığı, açılınca sunulup sunulmayacağı.
/// </summary>
public static class TicketDrafts
{
    /// <summary>12 saat.</summary>
    public const long StaleAfterMs = 12L * 60 * 60 * 1000;

    /// <summary>
    /// Uses the raw ids, unlike FileName, so two pairs that sanitize to the same file name still
    /// give different keys here.
    /// </summary>
    public static string Key(string ownerId, string locationId) => $"{ownerId}/{locationId}";

    /// <summary>
    /// Dosya adı: sahip ve mekan, güvenli karakterlere indirgenip "__" ile ayrılır.
    /// </summary>
    public static string FileName(string ownerId, string locationId) =>
        Sanitize(ownerId) + "__" + Sanitize(locationId) + ".json";

    /// <summary>
    /// Every character that is not a letter, digit, '-' or '_' becomes '_', so "a.b" and "a/b" both
    /// yield "a_b" and would share a file.
    /// </summary>
    private static string Sanitize(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>12 saatten eski mi? Eski olsa da SİLİNMİYOR — karar çağıranda.</summary>
    public static bool IsStale(TicketDraft d, long nowMs) => nowMs - d.SavedAtMs > StaleAfterMs;

    /// <summary>
    /// Taslak boş değilse ve hedef sipariş yoksa ya da hedef sipariş hâlâ açık
    /// siparişler arasındaysa kaldığı yerden sunulabilir.
    /// </summary>
    public static bool CanResume(TicketDraft d, IEnumerable<string> activeOrderIds)
    {
        // A draft with nothing to resume is never offered, whatever its target.
        if (d.IsEmpty()) return false;
        string? target = d.TargetOrderId;
        // Without a target the draft is a new order and always resumable; with one, the order id
        // must still be active, compared case-insensitively.
        return target is null || activeOrderIds.Any(
            id => string.Equals(id, target, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Zamanlı sürüm: bayatlık burada dikkate alınmıyor, koşul yukarıdakiyle aynı.
    /// </summary>
    public static bool CanResume(TicketDraft d, IEnumerable<string> activeOrderIds,
        long nowMs) =>
        CanResume(d, activeOrderIds);

    /// <summary>
    /// Boş olmayan taslak sunulur.
    /// </summary>
    public static bool ShouldOffer(TicketDraft d) => !d.IsEmpty();

    /// <summary>
    /// Taslağı mevcut siparişten ayırır — yeni sipariş olarak devam edilir.
    /// </summary>
    public static TicketDraft AsNewOrder(TicketDraft d) =>
        d with { TargetOrderId = null, TargetOrderNumber = null };
}
