using Garvora.Orders.Hall;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// Companion items: a menu item that may ride along with the line it came from.
/// The pattern is the deposit's, generalized — a line <em>carries</em> a
/// companion; it is never sold on its own, so the sale screens hide it
/// (<see cref="HiddenFromSale"/>).
///
/// The companion is a real line, so every line operation — kitchen ticket,
/// bill, void authorization — covers both. It carries its parent's lineId:
/// the companion's quantity is that of the line it accompanies. Its
/// <c>lineId</c> is the parent's with a reserved suffix, so a send (which
/// replaces the draft by lineId) and a bill update it together instead of
/// sprouting a second line every time.
/// </summary>
public static class CompanionLines
{
    /// <summary>
    /// The lineId suffix owning a companion. Deterministic from the parent, so
    /// it needs no bookkeeping.
    /// </summary>
    public const string Suffix = "~c";

    /// <summary>The lifecycle kind of a line that only ever appears as a companion.</summary>
    public const string ItemType = "deposit";

    /// <summary>The companion's lineId for <paramref name="parentLineId"/>.</summary>
    public static string LineIdFor(string parentLineId) => parentLineId + Suffix;

    /// <summary>
    /// True for a line that exists only as its parent's companion. A deposit
    /// never stands alone — selling it on its own sells a refund owed for
    /// nothing.
    /// </summary>
    public static bool IsCompanionOnly(string itemType) => itemType == ItemType;

    /// <summary>
    /// Lifecycle kinds that are never a free sale on their own: supplies that
    /// count as another line's cost, and companions that reach a ticket only
    /// beside their parent.
    /// </summary>
    private static readonly HashSet<string> HiddenKinds = new(StringComparer.Ordinal)
        { "prep", "ingredient", "material", "packaging", "deposit" };

    public static bool HiddenFromSale(string? itemType) => itemType is not null && HiddenKinds.Contains(itemType);

    /// <summary>
    /// A companion's quantity: the parent's when it reads as a whole number,
    /// else one; zero when the parent's quantity is not a positive finite
    /// number.
    ///
    /// A companion has no weighing of its own, so a fractional parent — 1.4 kg
    /// of rice — still carries a single companion.
    /// </summary>
    public static double QtyFor(double parentQty)
        => !double.IsFinite(parentQty) || parentQty <= 0 ? 0
           : parentQty % 1 == 0 ? parentQty
           : 1;

    /// <summary>
    /// Reconciles companion lines against their parents after every draft
    /// update: adds a missing companion, re-quantifies one whose parent
    /// changed, drops one whose parent was cancelled or left the draft, and
    /// keeps a single companion per parent. Each companion is placed right
    /// behind its parent.
    ///
    /// Returns <paramref name="lines"/> itself when nothing changed.
    /// <see cref="IAdapter{L,C}"/> supplies the line shape.
    /// </summary>
    public static IReadOnlyList<L> Reconcile<L, C>(
        IReadOnlyList<L> lines, IAdapter<L, C> a) where C : class
    {
        // Whitespace-only parent ids count as no parent, so such a line is indexed as an ordinary
        // parent line.
        string? ParentOf(L l)
        {
            var p = a.ParentLineId(l);
            // Blank is no parent.
            return p is not null && !string.IsNullOrWhiteSpace(p) ? p : null;
        }

        // Index what we keep. A line whose parent is gone does not survive,
        // and neither do the redundant companions behind it.
        var byId = new Dictionary<string, L>(StringComparer.Ordinal);
        // Only parents are indexed; a companion pointing at another companion finds nothing and is
        // dropped as orphaned.
        foreach (var l in lines)
            if (ParentOf(l) is null) byId[a.LineId(l)] = l;

        var companionsByParent = new Dictionary<string, L>(StringComparer.Ordinal);
        var changed = false;
        foreach (var l in lines)
        {
            var parent = ParentOf(l);
            if (parent is null) continue;
            // A cancelled or rejected parent loses its companion, and a missing parent does too;
            // both mark the list changed so the drop is returned.
            if (!byId.TryGetValue(parent, out var p) || a.Cancelled(p))
            {
                changed = true;                   // orphaned — drop it
            }
            else if (companionsByParent.ContainsKey(parent))
            {
                changed = true;                   // duplicate — keep one
            }
            else
            {
                // The first companion in list order wins; later ones for the same parent are
                // discarded.
                companionsByParent[parent] = l;
            }
        }

        var result = new List<L>(lines.Count + 2);
        foreach (var l in lines)
        {
            // Companions are skipped here and re-emitted right after their parent, which is what
            // moves each one directly behind it.
            if (ParentOf(l) is not null) continue;
            result.Add(l);
            // A cancelled parent keeps its own line but gets no companion, matching the orphan
            // drop above.
            if (a.Cancelled(l)) continue;
            var parentId = a.LineId(l);
            var parentQty = a.Quantity(l);
            var qty = QtyFor(parentQty);
            if (companionsByParent.TryGetValue(parentId, out var existing))
            {
                // A zero quantity, from a parent quantity that is not positive and finite, leaves
                // the existing companion untouched rather than zeroing it. Example: parent 3 with
                // companion 2 becomes 3; parent 2.5 with companion 2 becomes 1.
                var newQty = qty <= 0 || a.Quantity(existing) == qty
                    ? existing : a.WithQuantity(existing, qty);
                if (!ReferenceEquals(newQty, existing)) changed = true;
                result.Add(newQty);
            }
            else if (a.CompanionOf(l) is { } c && qty > 0)
            {
                result.Add(a.Build(l, c, LineIdFor(parentId), qty));
                changed = true;
            }
        }

        // Returning the input instance when nothing changed lets callers detect a no-op by
        // reference.
        return changed ? result : lines;
    }

    /// <summary>
    /// A companion takes its parent's guest. Returns <paramref name="lines"/>
    /// itself when every companion already does.
    /// </summary>
    public static IReadOnlyList<TicketLine> FollowGuest(IReadOnlyList<TicketLine> lines)
    {
        // Only non-companion lines are recorded; a null guest is stored too, so a parent without a
        // guest clears its companion's guest.
        var guestOf = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var l in lines)
            if (!l.IsCompanion) guestOf[l.LineId] = l.GuestNo;

        var changed = false;
        var result = lines
            .Select(l =>
            {
                // Companions whose parent is absent keep their guest unchanged.
                if (l.ParentLineId is { } parent
                    && guestOf.TryGetValue(parent, out var g)
                    && g != l.GuestNo)
                {
                    changed = true;
                    return l with { GuestNo = g };
                }
                return l;
            })
            .ToList();

        return changed ? result : lines;
    }

    /// <summary>
    /// Reconciles <see cref="TicketLine"/> companions, then has each follow its
    /// parent's guest.
    /// </summary>
    public static IReadOnlyList<TicketLine> ReconcileTicket(
        IReadOnlyList<TicketLine> lines, Func<TicketLine, bool> fresh, Func<string, CdnMenuItem?> companionFor)
        => FollowGuest(Reconcile(lines, new TicketAdapter(fresh, companionFor)));

    /// <summary>
    /// Per-line-shape access and policy for <see cref="Reconcile{L,C}"/>.
    /// </summary>
    public interface IAdapter<L, C> where C : class
    {
        string LineId(L line);
        double Quantity(L line);
        /// <summary>The companion parent's <c>lineId</c>, or null.</summary>
        string? ParentLineId(L line);
        /// <summary>
        /// Whether the line is in a terminal cancelled or rejected state.
        /// </summary>
        bool Cancelled(L line);
        /// <summary>
        /// The companion this line carries, or null.
        /// </summary>
        C? CompanionOf(L line);
        /// <summary>A companion line for <paramref name="parent"/>.</summary>
        L Build(L parent, C companion, string lineId, double quantity);
        L WithQuantity(L line, double quantity);
    }

    private sealed class TicketAdapter(
        Func<TicketLine, bool> fresh, Func<string, CdnMenuItem?> companionFor) : IAdapter<TicketLine, CdnMenuItem>
    {
        public string LineId(TicketLine line) => line.LineId;
        public double Quantity(TicketLine line) => line.Quantity;
        public string? ParentLineId(TicketLine line) => line.ParentLineId;

        /// <summary>
        /// Only these two workflow statuses count as cancelled; any other value, including null,
        /// keeps the line live.
        /// </summary>
        public bool Cancelled(TicketLine line) => line.WorkflowStatus is "cancelled" or "rejected";

        public CdnMenuItem? CompanionOf(TicketLine line)
            => fresh(line) ? companionFor(line.ItemId) : null;

        /// <summary>
        /// The new line copies only the parent's guest; the companion supplies id, name and price.
        /// </summary>
        public TicketLine Build(
            TicketLine parent, CdnMenuItem companion, string lineId, double quantity)
            => new()
            {
                LineId = lineId,
                ParentLineId = parent.LineId,
                ItemId = companion.Id,
                Name = companion.Name,
                Quantity = quantity,
                ItemPrice = companion.Price,
                GuestNo = parent.GuestNo,
            };

        public TicketLine WithQuantity(TicketLine line, double quantity)
            => line with { Quantity = quantity };
    }
}
