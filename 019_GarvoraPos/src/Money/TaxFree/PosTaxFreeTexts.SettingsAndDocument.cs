/*
 * Holds the settings-form, history and printed-document strings of the tax-free text record as
 * init-only properties, and provides the two static helpers callers use with them. ForLocale
 * reduces a locale tag to its language code and picks a catalogue from ByLocale, falling back to
 * En. Fill then substitutes one named placeholder at a time into a chosen string.
 */
using System;

namespace Garvora.Pos.Money.TaxFree
{
    /// <summary>
    /// Localised interface strings for the POS tax-free surface — the
    /// counter dialog, the operator settings form, and the printed order
    /// document. English is the fallback for any locale no catalogue covers.
    /// </summary>
    public sealed partial record PosTaxFreeTexts
    {
        public string SetCountryRule { get; init; }

        public string SetCountryRuleUnverified { get; init; }

        public string SetSelfHint { get; init; }

        public string SetNoApi { get; init; }

        public string Save { get; init; }

        public string Saved { get; init; }

        public string SaveFailed { get; init; }

        public string HistoryTag { get; init; }

        public string HistoryVoidedTag { get; init; }

        public string HistoryOpen { get; init; }

        public string RefundNote { get; init; }

        public string DocTitleDocument { get; init; }

        public string DocTitleOperator { get; init; }

        public string DocNumber { get; init; }

        public string DocFormNumber { get; init; }

        public string DocReceipt { get; init; }

        public string DocSeller { get; init; }

        public string DocSellerTaxId { get; init; }

        public string DocSellerAddress { get; init; }

        public string DocMerchantId { get; init; }

        public string DocOperator { get; init; }

        public string DocTourist { get; init; }

        public string DocPassport { get; init; }

        public string DocPassportCountry { get; init; }

        public string DocResidenceCountry { get; init; }

        public string DocColNo { get; init; }

        public string DocColName { get; init; }

        public string DocColArticle { get; init; }

        public string DocColUnit { get; init; }

        public string DocColQty { get; init; }

        public string DocColVat { get; init; }

        public string DocColTotal { get; init; }

        public string DocUnitPcs { get; init; }

        public string DocTotal { get; init; }

        public string DocCustomsMark { get; init; }

        public string DocSellerSign { get; init; }

        public string DocTouristSign { get; init; }

        public static PosTaxFreeTexts ForLocale(string locale)
        {
            // A null locale is treated as empty instead of throwing. Split always returns at least
            // one element, so index 0 is always present and only the language subtag survives: "
            // pt_BR " becomes "pt", and "nb-NO" becomes "nb" before the remapping below turns it
            // into "no".
            var language = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];

            // Legacy and alternate language codes map onto the catalogue keys.
            language = language switch
            {
                "nb" => "no",
                "iw" => "he",
                "in" => "id",
                _ => language,
            };

            // Any language without a catalogue entry gets the En instance itself.
            return ByLocale.TryGetValue(language, out var texts) ? texts : En;
        }

        /// <summary>
        /// Replaces every "{name}" occurrence using an ordinal, case-sensitive match. For example,
        /// Fill("Form {n}", "n", "7") gives "Form 7". A string without the placeholder is returned
        /// unchanged. Several placeholders need chained calls, and a null s throws.
        /// </summary>
        public static string Fill(string s, string name, string value)
        {
            return s.Replace("{" + name + "}", value, StringComparison.Ordinal);
        }
    }
}
