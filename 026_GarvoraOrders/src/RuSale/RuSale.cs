using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Orders.Data;

namespace Garvora.Orders.RuSale
{
    /// <summary>One cart line reduced to what the Russian-marking gate needs: the item, its variant and its display
    /// name.</summary>
    public sealed record RuSaleLine(string ItemId, string? VariantId, string Name);

    /// <summary>The Russian-regulatory (ЕГАИС / Честный знак) sale gate. Both flags come from the catalogue
    /// (<see cref="RuSaleIndex"/>), so they are data. Outside the Russian market the flags are ignored outright, so a
    /// shared catalogue entry cannot refuse a sale elsewhere.</summary>
    public static class RuSaleGate
    {
        /// <summary>Whether <paramref name="country"/> is the Russian market the two flags gate for.</summary>
        public static bool IsRuMarkingCountry(string? country) =>
            string.Equals(country?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);

        /// <summary>Goods needing an ЕГАИС fixation being sold at a Russian location; empty everywhere else. Distinct by
        /// variant (or by item where a line has none), in cart order, so two lines of the same goods are one
        /// refusal.</summary>
        public static IReadOnlyList<RuSaleLine> EgaisRefusedLines(
            IEnumerable<RuSaleLine> lines, RuSaleIndex index, bool isRuLocation
        ) => Refused(lines, isRuLocation, l => index.SkuRuFlags(l.ItemId, l.VariantId).RequiresEgaisFixation);

        /// <summary>Goods needing a Честный знак mark being sold at a Russian location; empty everywhere else, distinct
        /// as in <see cref="EgaisRefusedLines"/>.</summary>
        public static IReadOnlyList<RuSaleLine> MarkingRefusedLines(
            IEnumerable<RuSaleLine> lines, RuSaleIndex index, bool isRuLocation
        ) => Refused(lines, isRuLocation, l => index.SkuRuFlags(l.ItemId, l.VariantId).RequiresCzMark);

        /// <summary>
        /// Shared walk behind both list verdicts; the predicate decides refusal, this method only
        /// filters and de-duplicates.
        /// </summary>
        private static IReadOnlyList<RuSaleLine> Refused(
            IEnumerable<RuSaleLine> lines, bool isRuLocation, Func<RuSaleLine, bool> refused)
        {
            // Outside Russia nothing is refused, whatever the catalogue flags say.
            if (!isRuLocation)
            {
                return Array.Empty<RuSaleLine>();
            }

            // Ordinal keys, so variant ids differing only in case count as different goods.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var refusedLines = new List<RuSaleLine>();
            foreach (var line in lines)
            {
                // A line without an item id cannot be looked up and is neither refused nor
                // remembered.
                if (string.IsNullOrWhiteSpace(line.ItemId))
                {
                    continue;
                }

                // The variant id is trimmed but the item id is not, so a line with variant " v1 "
                // and one with "v1" share a key.
                var key = string.IsNullOrWhiteSpace(line.VariantId) ? line.ItemId : line.VariantId!.Trim();
                // The key is recorded before the predicate runs, so only the first line of a
                // variant or item is ever judged; a later duplicate is skipped even if it would be
                // judged differently.
                if (seen.Add(key) && refused(line))
                {
                    refusedLines.Add(line);
                }
            }

            return refusedLines;
        }

        /// <summary>Single-goods gate for a tap: the ЕГАИС verdict for one item, answered before anything toggles or
        /// counts. The tap carries no size, so the item is judged at its base row.</summary>
        public static bool EgaisRefusesTap(string itemId, RuSaleIndex index, bool isRuLocation) =>
            isRuLocation && index.SkuRuFlags(itemId, null).RequiresEgaisFixation;

        /// <inheritdoc cref="EgaisRefusesTap"/>
        public static bool MarkingRefusesTap(string itemId, RuSaleIndex index, bool isRuLocation) =>
            isRuLocation && index.SkuRuFlags(itemId, null).RequiresCzMark;

        /// <summary>A verdict's user-facing text: its refusal template with <c>{name}</c> replaced by the refusing goods'
        /// names, comma-separated.</summary>
        public static string RefusalText(string template, IEnumerable<RuSaleLine> lines) =>
            template.Replace("{name}", string.Join(", ", lines.Select(l => l.Name)));

        /// <summary>The whole sale's refusal text across the regulatory verdicts, in a fixed order (ЕГАИС, honest sign,
        /// remote), joined by a space. Null when the sale may proceed. An empty <paramref name="remoteTemplate"/> leaves
        /// the remote verdict out.</summary>
        public static string? SaleRefusalText(
            IEnumerable<RuSaleLine> lines, RuSaleIndex index, bool isRuLocation,
            string egaisTemplate, string markingTemplate, RemoteSaleOrder? remoteOrder = null, string remoteTemplate = ""
        ) {
            // Materialised once because the lines are walked up to three times, once per verdict.
            var line = lines.ToList();
            var parts = new List<string>();
            var egais = EgaisRefusedLines(line, index, isRuLocation);
            if (egais.Count > 0)
            {
                parts.Add(RefusalText(egaisTemplate, egais));
            }

            var marking = MarkingRefusedLines(line, index, isRuLocation);
            if (marking.Count > 0)
            {
                parts.Add(RefusalText(markingTemplate, marking));
            }

            // The remote gate runs only when a template exists; with the default empty template
            // the remote check is never called.
            if (remoteTemplate.Length > 0)
            {
                var remote = AlcoholRemoteSale.RefusedLines(line, index, isRuLocation, remoteOrder);
                // The pattern also tolerates a null result from the remote check, treating it like
                // no refusal.
                if (remote is { Count: > 0 })
                {
                    parts.Add(RefusalText(remoteTemplate, remote));
                }
            }

            // Null, not an empty string, signals that the sale may proceed.
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        /// <summary>The tap-time refusal text for one item, or null when it may be sold: ЕГАИС first then honest sign (the
        /// same order <see cref="SaleRefusalText"/> uses), the restricted-goods remote gate last and only when
        /// <paramref name="remoteTemplate"/> is non-empty.</summary>
        public static string? TapRefusalText(
            string itemId, string name, RuSaleIndex index, bool isRuLocation,
            string egaisTemplate, string markingTemplate, RemoteSaleOrder? remoteOrder = null, string remoteTemplate = ""
        ) {
            // The tap line carries no variant, matching the base-row lookup the tap verdicts use.
            var line = new[] { new RuSaleLine(itemId, null, name) };
            // Only the first refusing verdict is reported, unlike the sale text, which joins them
            // all.
            if (EgaisRefusesTap(itemId, index, isRuLocation))
            {
                return RefusalText(egaisTemplate, line);
            }

            if (MarkingRefusesTap(itemId, index, isRuLocation))
            {
                return RefusalText(markingTemplate, line);
            }

            return remoteTemplate.Length > 0 && AlcoholRemoteSale.Refuses(itemId, null, index, isRuLocation, remoteOrder)
                ? RefusalText(remoteTemplate, line)
                : null;
        }
    }
}
