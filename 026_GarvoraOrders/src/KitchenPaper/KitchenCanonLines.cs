using System.Collections.Generic;
using System.Globalization;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Adaptation of canonical kitchen lines to raw print lines.
/// </summary>
public static class KitchenCanonLines
{
    /// <summary>
    /// Converts canonical kitchen items into raw print lines, owning the
    /// per-line identity fallback (non-empty <c>LineId</c> preferred, array
    /// index otherwise and <c>UnstableId</c> set).
    /// </summary>
    public static List<KitchenTicketLine> From(IReadOnlyList<KitchenCanonItem> items, string locale)
    {
        var lines = new List<KitchenTicketLine>();
        for (var i = 0; i < items.Count; i++)
        {
            var line = items[i];
            // Attachments (sub-options, combo slots) are not dishes: a kitchen
            // line is one row per dish.
            if (!string.IsNullOrEmpty(line.ParentLineId))
                continue;
            var cancelled = line.IsCancelled;
            // Written as "not greater than zero" so that zero, negative and NaN quantities all
            // drop out; cancelled lines stay even at zero quantity so the ticket still shows the
            // cancellation.
            if (!(line.Quantity > 0) && !cancelled)
                continue;
            var tags = line.Tags is null
                ? (Allergens: null, Diets: null)
                : KitchenLineFormat.DishFlagsForPrint(line.Tags, locale);
            // The fallback id is the index in the input list, counting skipped attachments, so it
            // matches the source array position; UnstableId marks it as positional.
            var hasId = !string.IsNullOrEmpty(line.LineId);
            // Empty lists, empty notes and guest or course 0 all become null.
            lines.Add(new KitchenTicketLine
            {
                LineId = hasId ? line.LineId : i.ToString(CultureInfo.InvariantCulture),
                UnstableId = !hasId,
                Name = line.ItemName,
                Qty = line.Quantity,
                Cancelled = cancelled,
                NoPrint = line.Held,
                Prep = line.PrepAhead,
                Options = line.OptionNames is { Count: > 0 } ? line.OptionNames : null,
                ComboSelections = line.ComboSelections is { Count: > 0 } ? line.ComboSelections : null,
                Inputs = line.InputValues is { Count: > 0 } ? line.InputValues : null,
                WeightGrams = line.WeightGramsActual,
                Allergens = tags.Allergens is { Count: > 0 } ? tags.Allergens : null,
                Diets = tags.Diets is { Count: > 0 } ? tags.Diets : null,
                AllergenCodes = line.AllergenCodes is { Count: > 0 } ? line.AllergenCodes : null,
                Note = string.IsNullOrEmpty(line.Note) ? null : line.Note,
                GuestNo = line.GuestNo is not (null or 0) ? line.GuestNo : null,
                Course = line.Course is not (null or 0) ? line.Course : null,
                CategoryId = line.CategoryId
            });
        }
        return lines;
    }
}
