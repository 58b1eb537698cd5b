using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money.GiftCardLoad
{
    /// <summary>
    /// Pure rules for issuing / loading a gift card — no UI, no state. Mirrors `POS_GIFT_CARD_LOAD`.
    /// </summary>
    public static partial class PosGiftCardLoad
    {
        /// <summary>
        /// Expects already normalised input: a letter or digit first, then 5 to 39 more of A-Z, 0-9
        /// or hyphen, so 6 to 40 characters in all.
        /// </summary>
        [GeneratedRegex("^[A-Z0-9][A-Z0-9-]{5,39}$", RegexOptions.CultureInvariant)]
        private static partial Regex NumberRe();

        /// <summary>
        /// Strips every internal whitespace run, so "abcd 1234" and "ABCD1234" normalise to the
        /// same code.
        /// </summary>
        [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
        private static partial Regex SpaceRe();

        /// <summary>
        /// Ordinal, so a code must match exactly in case; any code not listed here counts as
        /// transient.
        /// </summary>
        private static readonly HashSet<string> FinalErrors = new(StringComparer.Ordinal)
        {
            "code_taken", "not_in_pool", "invalid_code", "not_found", "not_activated",
            "disabled", "expired", "currency_mismatch", "balance_cap", "amount_too_large",
        };

        /// <summary>The offered load amounts: 25/50/100/200.</summary>
        public static readonly IReadOnlyList<int> Quick = [25, 50, 100, 200];

        /// <summary>Matches `normalizeCardCode`: trim, uppercase, strip internal whitespace.</summary>
        public static string Normalize(string raw) => SpaceRe().Replace((raw ?? "").Trim().ToUpperInvariant(), "");

        /// <summary>Matches the service's CODE_RE.</summary>
        public static bool IsCardNumber(string code) => NumberRe().IsMatch(code);

        /// <summary>A non-token <c>last4</c> only — never shows more than the last four characters.</summary>
        public static string Mask(string code)
        {
            // Normalised first so spaces and case don't shift the last four: "abcd 12345" gives
            // "••2345".
            var code2 = Normalize(code);
            // Empty input yields an empty string rather than bare bullets; codes of four
            // characters or fewer are shown whole after the bullets.
            return code2.Length == 0 ? "" : "••" + (code2.Length > 4 ? code2[^4..] : code2);
        }

        /// <summary>What the lookup LETS the operator do.</summary>
        public static GiftCardLoadMode Mode(GiftCardLookup l)
        {
            // Both flags are needed to load; a missing or negative balance shows as 0.
            if (l.Valid && l.Loadable)
                return new GiftCardLoadMode.Load(Math.Max(0L, l.BalanceMinor ?? 0L), l.Last4 ?? "", l.Physical);
            // A card under these reasons that cannot be activated is blocked with a narrower
            // reason, not_found becoming not_in_pool.
            if (l.Reason is "not_found" or "not_activated")
                return l.Activatable
                    ? new GiftCardLoadMode.Activate(l.InPool)
                    : new GiftCardLoadMode.Blocked(l.Reason == "not_found" ? "not_in_pool" : "not_activated");
            // A null or empty reason falls back to not_found, so a Blocked mode always carries a
            // reason.
            return new GiftCardLoadMode.Blocked(string.IsNullOrEmpty(l.Reason) ? "not_found" : l.Reason);
        }

        /// <summary>The two server-side ids of a LOAD — both derived from the one <c>load_id</c>.</summary>
        public static string LoadReceiptOpId(string loadId) => "gcl_" + loadId;
        /// <summary>
        /// The prefixes keep load ids apart from activation ids: load id "L1" gives "gcl_L1" and
        /// "mv_gcl_L1".
        /// </summary>
        public static string LoadMovementOpId(string loadId) => "mv_gcl_" + loadId;

        /// <summary>
        /// Keyed on the card id, so the same card always yields the same activation ids.
        /// </summary>
        public static string ActivateReceiptOpId(string cardId) => "gcs_" + cardId;
        public static string ActivateMovementOpId(string cardId) => "mv_gcs_" + cardId;

        /// <summary>
        /// A stable fingerprint of a load attempt — <c>kind | code | amount | method</c>.
        /// </summary>
        public static string Fingerprint(string kind, string code, long amountMinor, string method)
            => string.Join('|', "gcl", kind, Normalize(code), amountMinor.ToString(CultureInfo.InvariantCulture), method);

        /// <summary>
        /// A DETERMINATE server rejection (4xx) — the resolvable rows; a network/5xx error is
        /// transient and stays queued.
        /// </summary>
        public static bool IsFinalError(string code) => code != null && FinalErrors.Contains(code);

        /// <summary>The localised line for a lookup block reason.</summary>
        public static string BlockedText(PosGiftCardLoadTexts t, string reason) => reason switch
        {
            "disabled" => t.BlockedDisabled,
            "expired" => t.BlockedExpired,
            "currency_mismatch" => t.BlockedCurrency,
            "not_in_pool" => t.BlockedNotInPool,
            "not_activated" => t.BlockedNotActivated,
            "invalid" => t.BlockedInvalid,
            _ => t.BlockedNotFound,
        };

        /// <summary>The localised line for a server error code (or an outbox-row error).</summary>
        public static string ErrorText(PosGiftCardLoadTexts t, string code, bool offline) => code switch
        {
            "code_taken" => t.ErrCodeTaken,
            "not_in_pool" => t.BlockedNotInPool,
            "not_activated" => t.StateNewPool,
            "disabled" => t.BlockedDisabled,
            "expired" => t.BlockedExpired,
            "currency_mismatch" => t.BlockedCurrency,
            "not_found" => t.BlockedNotFound,
            "invalid_code" => t.BlockedInvalid,
            _ => offline ? t.ErrOffline : t.ErrGeneric,
        };

        /// <summary>A non-negative money value, rounded to cents. 0 for garbage.</summary>
        public static double Amount(string raw)
        {
            // Trimmed first, so a leading or trailing space parses the same as without it.
            return double.TryParse((raw ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && double.IsFinite(v) && v > 0
                ? Math.Round(v, 2, MidpointRounding.AwayFromZero)
                : 0;
        }
    }
}
