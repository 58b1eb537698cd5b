using System;

namespace Garvora.Pos.Money.StoreCredit;

/// <summary>
/// Customer-facing copy of the refund-to-balance window.
/// English lives in the record; the other languages only add the words they actually translate.
/// </summary>
public sealed partial record PosStoreCreditTexts
{
    public string Method { get; init; } = "To balance";

    /// <summary>
    /// Fill replaces {who} after the language is chosen, so the braces and the lower-case name must
    /// survive translation.
    /// </summary>
    public string MethodHint { get; init; } =
        "Only if the {who} agrees: the amount stays on a gift card for the next purchase instead of money. " +
        "The card is spent by its code — at the till and online.";

    public string BlockOffline { get; init; } = "Needs a connection: the card is issued in the cloud";
    public string BlockTender { get; init; } = "Only for receipts paid fully in cash or fully by card";
    public string BlockExchange { get; init; } = "An exchange keeps the money in the shop anyway";
    public string BlockSchool { get; init; } = "Tuition is refunded from the school window";

    public string EmailLabel { get; init; } = "E-mail for the card code (optional)";
    public string EmailPlaceholder { get; init; } = "name@example.com";
    public string EmailInvalid { get; init; } = "Check the e-mail address";

    public string ConfirmTitle { get; init; } = "Refund to balance";

    /// <summary>
    /// Carries {amount}, {number} and {who}, and Fill replaces each one by name. With "12.50" and
    /// "1042" the first line reads "12.50 from receipt #1042". The "#" belongs to the wording, so
    /// translations may swap it for "№" or "n.º".
    /// </summary>
    public string ConfirmMessage { get; init; } =
        "{amount} from receipt #{number} goes to a gift card instead of money.\n\n" +
        "The {who} has agreed to this. The drawer and the bank terminal do not change; " +
        "the refund receipt and the certificate receipt are both printed.";

    /// <summary>
    /// Kept separate from ConfirmTitle although the English matches, because a language may word
    /// the button differently, as the Russian entry does.
    /// </summary>
    public string ConfirmOk { get; init; } = "Refund to balance";

    public string IssuedTitle { get; init; } = "Balance issued";

    public string IssuedMessage { get; init; } =
        "Card code: {code}\nBalance: {amount}\n\nGive the code to the customer — it is also printed on the receipt.";

    public string IssuedEmailed { get; init; } = "The code was also sent by e-mail.";
    /// <summary>
    /// Only the digits come from {last4}; the "••" mask is part of the text, so "7342" shows as
    /// "card ••7342".
    /// </summary>
    public string Done { get; init; } = "Refunded to balance — card ••{last4}";

    public string IssueFailed { get; init; } =
        "The card was not issued, so the refund was not recorded. Try again — a retry will not issue a second card.";

    public string ReceiptLine { get; init; } = "Gift certificate (refund to balance)";

    // ---- The setting ----

    public string SettingLabel { get; init; } = "Refund to customer balance";

    public string SettingDesc { get; init; } =
        "Adds a third method to the refund window: with the customer’s consent the amount goes to a gift card of this location " +
        "instead of money. Receipts paid fully in cash or by card only; needs a connection.";

    // ---- Menu hints ----

    /// <summary>The command’s name.</summary>
    public string Command { get; init; } = "Refund to balance";

    /// <summary>Turn-it-on hint when the optional module is disabled.</summary>
    public string CommandOff { get; init; } =
        "Turn it on: ⚙ Settings → Cashier control → “Refund to customer balance”";

    /// <summary>Where to start a refund, with the “to balance” method already selected.</summary>
    public string PickHint { get; init; } =
        "Find the receipt and press “↩ Refund” — the “To balance” method is already selected.";

    /// <summary>
    /// The texts for a primary-language code (lower-cased, original script; case-insensitive).
    /// Unknown languages fall back to English — the window never shows a blank button.
    /// </summary>
    public static PosStoreCreditTexts ForLocale(string? locale)
    {
        // Reduces a tag to its primary subtag. Null and whitespace become empty, and
        // ToLowerInvariant avoids culture-specific casing. Only the piece before the first '-' or
        // '_' is kept, so "pt-BR" gives "pt" and " ZH_Hant " gives "zh". Split always returns at
        // least one element, so [0] is valid even for an empty string, which matches no key and
        // falls back to English.
        var code = (locale ?? "").Trim().ToLowerInvariant().Split(['-', '_'])[0];
        // Maps alternate codes onto the table's keys: "nb" onto "no", and the older "iw" and "in"
        // onto "he" and "id". Any other code missing from the table, such as "nn", gets English.
        code = code switch { "nb" => "no", "iw" => "he", "in" => "id", _ => code };
        // Returns a shared instance. Init-only properties keep callers from changing it, and
        // `with` gives an adjusted copy.
        return ByLocale.TryGetValue(code, out var t) ? t : En;
    }

    /// <summary>Fill the bracketed names after translation, so the translator never has to keep them.</summary>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
