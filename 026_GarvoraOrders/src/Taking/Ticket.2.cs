using System.Linq;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Orders.Taking;

/// <summary>
/// Sipariş kalemleri üzerindeki saf hesaplar — ara toplam, servis ücreti ve miktar birleştirme:
/// aynı ürün tekrar eklenince ayrı satır açılmaz, mevcut satır büyütülür.
/// </summary>
public static class Ticket
{
    public static double Subtotal(IEnumerable<TicketLine> lines) =>
        lines.Sum(l => l.LineTotal);

    /// <summary>
    /// Servis ücreti: "fixed" ise sabit tutar, değilse ara toplamın yüzdesi.
    /// </summary>
    public static double ServiceCharge(double subtotal, ServiceFee? fee)
    {
        // A missing, disabled, zero or negative fee adds nothing.
        if (fee is null || !fee.Enabled || fee.Value <= 0d) return 0d;
        // Any Type other than exactly "fixed" is a percentage: subtotal 80 with Value 12.5 gives
        // 10.
        return fee.Type == "fixed" ? fee.Value : subtotal * fee.Value / 100d;
    }

    /// <summary>Yeni kalem kimliği (5 karakter).</summary>
    public static string NewLineId() => SignalFile.RandomBase36(5);

    /// <summary>Yeni sipariş kimliği (12 karakter).</summary>
    public static string NewOrderId() => SignalFile.RandomBase36(12);

    /// <summary>
    /// Mevcut siparişin kalemlerinden taslak satırları.
    /// </summary>
    public static IReadOnlyList<TicketLine> FromOrder(OrderFile order)
    {
        var lines = new List<TicketLine>();
        lines.AddRange(order.Items.Select(i => TicketLineMapping.ToTicketLine(i)));
        // Returns a fresh list, so later changes to order.Items do not reach the draft lines.
        return new EffectivelyThreadSafeList<TicketLine>(lines);
    }

    /// <summary>
    /// Aynı kalem zaten taslakta varsa yenisi eklenmez — onun miktarı artırılır. Yalnızca
    /// seçimsiz (varyant, ek, değiştirici, girdi, kombo yok), aynı not, misafir ve servis
    /// sırasındaki satırlar eşleşir.
    /// </summary>
    public static TicketLine? MergeTarget(IReadOnlyList<TicketLine> lines, string itemId,
        bool soldByWeight = false, string? note = null, int? guestNo = null,
        int? course = null, string? variantId = null) =>
        lines.FirstOrDefault(
            l => l.ItemId == itemId
                 && l.Variants.Count == 0
                 && l.Addons.Count == 0
                 && l.Modifiers.Count == 0
                 && l.VariantId == variantId
                 && l.MarkingCode is null
                 && NormalizedNote(l.Note) == NormalizedNote(note)
                 && NormalizedGuest(l.GuestNo) == NormalizedGuest(guestNo)
                 && l.Course == course
                 && l.InputValues.Count == 0
                 && l.ComboSelections.Count == 0
                 && l.SoldByWeight == soldByWeight
                 && !l.IsCompanion            // yanındakileri kendi başına birleştirme
                 && !Dead.Contains(l.WorkflowStatus));   // iptal/reddedilmiş olanlara ekleme

    public static MergeResult? MergeAdd(IReadOnlyList<TicketLine> lines, string itemId,
        double quantity, bool soldByWeight = false, string? note = null, int? guestNo = null,
        int? course = null, string? variantId = null)
    {
        // Null means no row fits and the caller must add a new row.
        if (MergeTarget(lines, itemId, soldByWeight, note, guestNo, course, variantId) is not
            { } target)
            return null;
        // A zero or negative quantity adds 1: quantity 2 plus 0 gives 3.
        double newQty = target.Quantity + (quantity > 0 ? quantity : 1);
        var newLines = new List<TicketLine>();
        // Only the matched row changes; order and all other rows are kept, and the input list is
        // not modified.
        newLines.AddRange(lines.Select(l =>
            l.LineId == target.LineId ? l with { Quantity = newQty } : l
        ));
        return new MergeResult(new EffectivelyThreadSafeList<TicketLine>(newLines),
            target.LineId, newQty);
    }

    /// <remarks>
    /// Miktar azaltılacak satır: aynı ürünün seçimsiz, tartılmayan, son eklenen satırı.
    /// </remarks>
    public static TicketLine? MinusTarget(IReadOnlyList<TicketLine> lines, string itemId)
        => lines.LastOrDefault(l =>
            l.ItemId == itemId
            && l.Variants.Count == 0
            && l.Addons.Count == 0
            && l.Modifiers.Count == 0
            && l.VariantId == null
            && l.MarkingCode == null
            && l.InputValues.Count == 0
            && l.ComboSelections.Count == 0
            && !l.SoldByWeight
            && !l.IsCompanion
            && !Dead.Contains(l.WorkflowStatus));

    /// <summary>
    /// Lines in these states are never merged into or decreased.
    /// </summary>
    private static readonly HashSet<string> Dead = ["cancelled", "rejected"];

    private static string NormalizedNote(string? note) => note?.Trim() ?? "";

    /// <summary>
    /// Any guest number of zero or less, or none, is normalized to 0.
    /// </summary>
    private static int NormalizedGuest(int? guestNo) =>
        guestNo is > 0 ? guestNo.Value : 0;
}

/// <summary>Birleştirme sonucu: yeni satırlar, büyütülen satırın kimliği ve yeni miktarı.</summary>
public sealed record MergeResult(IReadOnlyList<TicketLine> Lines, string MergedLineId,
    double NewQuantity);
