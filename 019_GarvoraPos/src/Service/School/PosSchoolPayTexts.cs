/*
 * Supplies the user-facing strings for the school payment screens, with English as the default and
 * a Croatian set held in a static table. Each property's initializer holds the English text, so an
 * instance built with no initializer is the English set, and the hr instance overrides properties
 * through an object initializer. Callers pick a set with ForLocale, which reduces a locale tag to
 * its lowercased primary subtag and falls back to English when the table has no entry. Strings
 * that contain brace placeholders are completed afterwards with Fill, one placeholder name per
 * call.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.School;

/// <summary>
/// POS UI copy for the school payment flow. Unknown locale → English.
/// </summary>
public sealed partial record PosSchoolPayTexts
{
    /// <summary>
    /// Built from the property defaults alone, so it is the English set. It must stay declared
    /// above ByLocale: static field initializers run in textual order, and ByLocale's initializer
    /// reads En, which would otherwise still be null and end up stored as the "en" entry.
    /// </summary>
    private static readonly PosSchoolPayTexts En = new();

    /// <summary>
    /// Keys are lowercase primary language subtags matched with the dictionary's default
    /// case-sensitive comparer, which is why ForLocale lowercases before the lookup. Nothing here
    /// writes to the table after construction, and the properties are init-only, so the same
    /// instances are handed to every caller. Any property the hr initializer does not set keeps its
    /// English default rather than being empty.
    /// </summary>
    private static readonly Dictionary<string, PosSchoolPayTexts> ByLocale = new()
    {
        ["en"] = En,
        ["hr"] = new PosSchoolPayTexts
        {
            MenuAction = "Plaćanje u školi…",
            Title = "Plaćanje u školi",
            SearchLabel = "Naziv ili OIB učenika",
            SearchButton = "Traži",
            SearchLabelAny = "Naziv, OIB ili broj obitelji",
            NotFoundAny = "Nema rezultata. Unesi broj obitelji (6 znamenki) za dospjele račune.",
            SearchNumberOnly =
                "Pronađen je broj obitelji. Otvori Plaćanje u školi i unesi ga za login obitelji (PIN).",
            FamiliesLabel = "Pronađe više obitelji — odaberi:",
            FamiliesMore = "Još rezultata — suzi pretragu.",
            OtherFamily = "Odaberi drugu obitelj…",
            NotFound = "Nema učenika ni obitelji za tu pretragu.",
            LookupError = "Pretraga trenutačno nije dostupna.",
            Unavailable = "Škola za ovu lokaciju nije spremna u konfiguraciji.",
            Family = "{name} · obitelj {accountNo}",
            BalanceCredit = "{amount} EUR u pretplati (privremeno do uplate računa)",
            BalanceDebt = "{amount} EUR za naplatu",
            TabPay = "Plaćanje",
            TabRefund = "Povrat u školi",
            InvoicesLabel = "Računi za naplatu:",
            InvoiceRow = "{no} · preostalo {balance} EUR · do {due}",
            InvoiceRemaining = "{balance} EUR još za naplatu{due}",
            Overdue = " · Dospjelo",
            AdvanceOption = "Naplati cijelu obitelj ({total} EUR)",
            AdvanceOptionHint = "Opcija obitelji — platiš ukupni iznos, račune rasporedimo najstariji prvi.",
            MatchedPaid = "Uplaćeno: {ids}",
            MatchedVoid = "Tražilica ga je poništila (3 dana), ali uplata pristiže",
            AmountLabel = "Iznos plaćanja (EUR)",
            AmountInvalid = "Upiši važeći iznos veći od nule.",
            OverpayNote = "Škola ne podržava pretplatu — višak se ne gasi automatski. Privremeno stvoreni polog poništit će školska strana dok pretplata ne bude uvedena.",
            TenderLabel = "Plaćanje",
            PayCash = "Gotovina",
            PayCard = "Kartica",
            PaySplit = "Dio gotovina, dio kartica",
            SplitCashLabel = "Gotovina (EUR)",
            SplitCardRest = "Karticom — ostatak",
            SplitInvalid = "Unesi važeće gotovinske iznose.",
            LiabilityHint = "Plaćanje ide preko fiskalnog računa bez naplate duga (DZ) — zaprimi novac, automatska dohvata školske uplate koristi ga za gašenje obveze.",
            ConfirmPay = "Zaprimi uplatu",
            Saving = "Šaljem…",
            Cancel = "Odustani",
            RefundEmpty = "Ovaj učenik nema plaćanja s pomakom u školu u tim fiskalnim registrima.",
            RefundPaymentsLabel = "Plaćanja za povrat:",
            RefundLeft = " · još {left} EUR za povrat",
            RefundExceeds = "Iznos veći od otvorenog za tu stavku.",
            RefundMethodLabel = "Povrat u",
            RefundCash = "Gotovini na registru",
            RefundCard = "Na karticu",
            RefundCardHint = "Desios okida kompenzaciju za upravljanog agenta — ne šalje se album za ispis na terminalu. Bankovni povrat na isti instrument mora proći aplikacijski protokol ili PA konfiguraciju.",
            RefundReasonLabel = "Razlog povrata",
            ConfirmRefund = "Pokreni povrat",
            DonePaid = "Uplata evidentirana: {result}",
            DoneRefunded = "Povrat evidentiran: {result}",
            DoneInvoice = "Račun gotov: {result}",
            DoneAdvance = "Uplata evidentirana u pretplatu: {result}",
            DoneQueued = "Školska strana nije dostupna — operacija je zapisana u red i izvršit će se čim veza proradi. ({exec})",
            DoneNoFiscal = "Školska uplata je evidentirana, ali fiskalni račun nije izdan — školska strana neće kreditirati pretplatu. Ponovi proces kad je fiskalni uređaj dostupan.",
            DoneMovementFailed = "Fiskalna naplata je prošla, ali školski paket nije potvrđen — plaćanje je zapisano u red i konvergirat će ustraje li isti predložak i iznos.",
            DoneNoRegistry = "Fiskalni račun je izdan, ali Desios ne ide kroz terminal za ispis — otvori karticu na zaslonu POS-a.",
            DoneFiscalUnsupported = "Uređaj ne izvrzava QR kod računa — postavi preferiranu metodu Video ili Chameleon, ne fiskalni ispis.",
            Done = "Spremljeno: {result}",
            ReceiptLessons = "Uplata za škola ({family}, broj {amount}): school-portal.example",
            ReceiptAdvance = "Uplata u pretplatu škole ({family}, broj {amount}): school-portal.example — račun još nije zaključen za naplatu",
            ErrInvoiceNotFound = "Račun više ne postoji.",
            ErrAccountNotFound = "Profil obitelji u školi nije pronađen.",
            ErrScope = "Ova račun nije u opsegu operacije.",
            ErrNotRefundable = "Račun ne podržava stornu (povrat) iz školskog sučelja.",
            ErrGeneric = "Školska strana je javila grešku.",
            ChargedTitle = "Naplata provedena — poništava se nije moglo potvrditi",
            ChargedMessage =
                "POS uređaj potvrdio je naplatu, ali poništavanje transakcije nije javljeno u školu (login, FINA API ili kompenzacija Desiosa — ovisno o metodi). Operacija je zapisana u red i pokrenut automatski prvi pokušaj. Ponovi prije nego što klijent napusti POS — TLS razmjena Desiosovih fiskalnih atestacija smije se događati samo dok je ova kartica aktivna.",
            Retry = "Ponovi",
            Close = "Zatvori",
            RefundViaSchool = "Povrat u školi (storno)…",
        },
    };

    /// <summary>
    /// Each default below is both the English text and the fallback for any locale instance that
    /// does not assign the property.
    /// </summary>
    public string MenuAction { get; init; } = "School payment…";
    public string Title { get; init; } = "School payment";
    public string SearchLabel { get; init; } = "Pupil name or OIB";
    public string SearchButton { get; init; } = "Search";
    public string SearchLabelAny { get; init; } = "Name, OIB or family number";
    /// <summary>
    /// The 6-digit family number is stated only in the text; nothing in this type checks input
    /// length.
    /// </summary>
    public string NotFoundAny { get; init; } = "No results. Enter a 6-digit family number to list its due invoices.";
    public string SearchNumberOnly { get; init; } = "A family number was found. Open School payment and enter it as the family login (PIN) there.";
    public string FamiliesLabel { get; init; } = "More than one family matches — choose:";
    public string FamiliesMore { get; init; } = "More results — narrow the search.";
    public string OtherFamily { get; init; } = "Choose another family…";
    public string NotFound { get; init; } = "No pupil or family matched this search.";
    public string LookupError { get; init; } = "The school could not be searched right now.";
    public string Unavailable { get; init; } = "The school for this site is not configured as ready.";
    /// <summary>
    /// Carries two placeholders, {name} and {accountNo}, so it needs two Fill calls; a placeholder
    /// that is never filled stays in the output as literal braces.
    /// </summary>
    public string Family { get; init; } = "{name} · family {accountNo}";
    /// <summary>
    /// BalanceCredit and BalanceDebt both use {amount}, so the caller can fill whichever one it
    /// picks with the same call.
    /// </summary>
    public string BalanceCredit { get; init; } = "{amount} EUR on account (temporary until the invoices are paid)";
    public string BalanceDebt { get; init; } = "{amount} EUR to collect";
    public string TabPay { get; init; } = "Payment";
    public string TabRefund { get; init; } = "School refund";
    public string InvoicesLabel { get; init; } = "Invoices to collect:";
    /// <summary>
    /// Needs {no}, {balance} and {due} filled; the order of the Fill calls does not matter because
    /// each replaces only its own exact token.
    /// </summary>
    public string InvoiceRow { get; init; } = "{no} · {balance} EUR left · due {due}";
    /// <summary>
    /// There is no separator before {due}, so the value substituted must bring its own leading
    /// text, the way Overdue and RefundLeft begin with " · ".
    /// </summary>
    public string InvoiceRemaining { get; init; } = "{balance} EUR still to collect{due}";
    /// <summary>
    /// The leading space and dot let this be appended directly after other text without extra
    /// formatting.
    /// </summary>
    public string Overdue { get; init; } = " · Overdue";
    /// <summary>
    /// The {total} placeholder takes the family total to be collected.
    /// </summary>
    public string AdvanceOption { get; init; } = "Collect whole family ({total} EUR)";
    public string AdvanceOptionHint { get; init; } = "A family-level payment — the total is allocated to its invoices, oldest first.";
    /// <summary>
    /// The {ids} placeholder is filled with a single string, so any list of identifiers has to be
    /// joined by the caller first.
    /// </summary>
    public string MatchedPaid { get; init; } = "Paid: {ids}";
    public string MatchedVoid { get; init; } = "The lookup voided it (3-day rule) but the payment is coming";
    public string AmountLabel { get; init; } = "Amount (EUR)";
    public string AmountInvalid { get; init; } = "Enter an amount greater than zero.";
    public string OverpayNote { get; init; } = "The school does not support account credit — the overpayment is not worked off automatically. A temporarily created credit is the school's side to void until account credit is allowed.";
    public string TenderLabel { get; init; } = "Payment";
    public string PayCash { get; init; } = "Cash";
    public string PayCard { get; init; } = "Card";
    public string PaySplit { get; init; } = "Cash + card";
    public string SplitCashLabel { get; init; } = "Cash (EUR)";
    public string SplitCardRest { get; init; } = "Card — rest";
    public string SplitInvalid { get; init; } = "Enter valid cash amounts.";
    public string LiabilityHint { get; init; } = "The payment goes over a fiscal receipt with no debt collection (DZ) — take the money, the automatic pull of school payments uses it to clear the obligation.";
    public string ConfirmPay { get; init; } = "Record payment";
    public string Saving { get; init; } = "Sending…";
    public string Cancel { get; init; } = "Cancel";
    public string RefundEmpty { get; init; } = "This pupil has no movement payments to refund in these fiscal registers.";
    public string RefundPaymentsLabel { get; init; } = "Payments to refund:";
    /// <summary>
    /// Starts with " · " and carries {left}, so after filling it can be appended straight onto a
    /// payment row.
    /// </summary>
    public string RefundLeft { get; init; } = " · {left} EUR left to refund";
    public string RefundExceeds { get; init; } = "Amount exceeds the open balance for this item.";
    public string RefundMethodLabel { get; init; } = "Refund to";
    public string RefundCash { get; init; } = "Cash from the till";
    public string RefundCard { get; init; } = "Card";
    public string RefundCardHint { get; init; } = "Desios executes the agent compensation topic — the terminal does not transmit a print album, and refunding to the same card is only possible if the instrument supports it.";
    public string RefundReasonLabel { get; init; } = "Refund reason";
    public string ConfirmRefund { get; init; } = "Record refund";
    /// <summary>
    /// DonePaid through DoneAdvance, and Done, share the {result} placeholder, so one Fill(text,
    /// "result", value) call works for whichever message is chosen.
    /// </summary>
    public string DonePaid { get; init; } = "Payment recorded: {result}";
    public string DoneRefunded { get; init; } = "Refund recorded: {result}";
    public string DoneInvoice { get; init; } = "Invoice saved: {result}";
    public string DoneAdvance { get; init; } = "Payment recorded as account credit: {result}";
    /// <summary>
    /// Uses {exec} instead of {result}; filling "result" here would leave the braces in place.
    /// </summary>
    public string DoneQueued { get; init; } = "The school side is unavailable — the operation is queued and will execute as soon as the link returns. ({exec})";
    /// <summary>
    /// The next four failure messages have no placeholders and can be shown without calling Fill.
    /// </summary>
    public string DoneNoFiscal { get; init; } = "The payment is recorded but no fiscal receipt was issued — the school side will not credit it. Retry when the fiscal device is available.";
    public string DoneMovementFailed { get; init; } = "The fiscal charge completed but the school package did not confirm — the payment has been queued and will converge if the same payload and amount persist.";
    public string DoneNoRegistry { get; init; } = "A fiscal receipt was issued, but Desios does not go through a print terminal — carry on with the card in the POS screen.";
    public string DoneFiscalUnsupported { get; init; } = "This device does not report the receipt QR code — select Video or Chameleon as the preferred method, not fiscal print.";
    public string Done { get; init; } = "Saved: {result}";
    /// <summary>
    /// ReceiptLessons and ReceiptAdvance use the same {family} and {amount} names, so the same Fill
    /// calls serve either receipt text.
    /// </summary>
    public string ReceiptLessons { get; init; } = "School payment ({family}, number {amount}): school-portal.example";
    public string ReceiptAdvance { get; init; } = "School account payment ({family}, number {amount}): school-portal.example — the invoice is not yet fully settled (debt)";
    /// <summary>
    /// The Err* texts carry no placeholders; they are fixed messages picked per error case.
    /// </summary>
    public string ErrInvoiceNotFound { get; init; } = "The invoice no longer exists.";
    public string ErrAccountNotFound { get; init; } = "No family account was found for this operation.";
    public string ErrScope { get; init; } = "The invoice is not valid for this refund.";
    public string ErrNotRefundable { get; init; } = "The invoice does not support a school refund from this interface.";
    public string ErrGeneric { get; init; } = "The school side reported an error.";
    /// <summary>
    /// ChargedTitle and ChargedMessage have no placeholders and are shown together, with Retry and
    /// Close as the two button labels.
    /// </summary>
    public string ChargedTitle { get; init; } = "Fiscal charge succeeded — the school void did not complete";
    public string ChargedMessage { get; init; } = "The POS device succeeded, but the void request to the school did not come in (login, FINA API or Desios topic — dependent on the payment method). The operation is queued and will retry automatically. Retry before the customer leaves the POS — the TLS exchange with Desios's fiscal receipt must only happen while this card is active.";
    public string Retry { get; init; } = "Retry";
    public string Close { get; init; } = "Close";
    public string RefundViaSchool { get; init; } = "Refund via school (void)…";

    /// <summary>
    /// Returns one of the shared instances from ByLocale and never null. The tag is normalised
    /// first, so region parts and letter case do not affect the match.
    /// </summary>
    public static PosSchoolPayTexts ForLocale(string locale)
    {
        // A null locale becomes an empty string instead of throwing. Split always returns at least
        // one element, so [0] exists even for empty input. Examples: " hr-HR " gives "hr", "EN_us"
        // gives "en", and null gives "".
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // Rewrites three older language codes to their current forms before the lookup; every
        // other key passes through unchanged.
        key = key switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            _ => key,
        };
        // Any key without an entry, including "" from a null or blank locale, returns En. A
        // remapped code also gets English unless ByLocale has an entry under the new code.
        return ByLocale.TryGetValue(key, out var texts) ? texts : En;
    }

    /// <summary>
    /// Uses an ordinal, case-sensitive replace of every occurrence of "{name}", so braces and case
    /// must match exactly. If the placeholder is missing, the string comes back unchanged, and a
    /// null s throws. Example: Fill(Family, "name", "Horvat") gives "Horvat · family {accountNo}",
    /// which then needs a second call for accountNo.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
