/*
 * Holds every user-facing string of the Tax Free flow as one immutable record, so UI code reads a
 * labelled property instead of a literal. One fully populated English instance is built once and
 * registered in a case-insensitive table keyed by two-letter language code. The two static lookups
 * resolve a culture to that table and return the English instance whenever no entry matches. Some
 * values are composite format strings with numbered placeholders that the caller fills, such as
 * the receipt line, the thresholds and the issued or voided sheet lines.
 */
namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// Localized strings for the Tax Free flow.
/// Only the English locale exists today (<see cref="En" />); <see cref="ByLocale" /> is the
/// extension point for additional locales.
/// </summary>
public sealed partial record PosTaxFreeTexts(
    string Command, string CommandHint, string Title, string Close,
    string TabIssue, string TabSettings, string Loading, string NoReceipt,
    string ReceiptLine, string PickOther, string PickPlaceholder, string PickNotFound,
    string Disabled, string DisabledNoRights, string OpenSettings,
    string BlockNotSale, string BlockPending, string BlockNoLines, string BlockBelowMin,
    string ThresholdWithVat, string ThresholdNoVat, string ThresholdNone,
    string ColItem, string ColQty, string ColVat, string ColTotal,
    string ExclService, string ExclExcise, string ExclRefunded, string ExclNoVat,
    string GoodsTotal, string VatTotal, string ApproxNote,
    string TouristTitle, string TouristName, string TouristNameHintLatin,
    string TouristPassport, string PassportCountry, string ResidenceCountry,
    string CountryPlaceholder, string PrivacyNote, string ErrName, string ErrNameLatin,
    string ErrPassport, string ErrCountry, string ErrEaeu,
    string OperatorFlow, string FormNumber, string FormNumberHint, string PrintSheet,
    string OpenPortal, string RecordForm, string DocumentFlow, string DocumentLegal,
    string IssueDocument, string IssuedTitle, string IssuedLine,
    string Reprint, string ReprintHint, string VoidButton, string VoidConfirm,
    string VoidReason, string VoidedLine, string DoneRecorded, string DoneVoided,
    string PopupBlocked, string ErrorsAlreadyIssued, string ErrorsNotIssued,
    string ErrorsNotASale, string ErrorsEaeuPassport, string ErrorsLineRefunded,
    string ErrorsGoodsTotalExceedsReceipt, string ErrorsReceiptNotFound,
    string ErrorsForbidden, string ErrorsFailed,
    string SetEnabled, string SetEnabledHint, string SetOperator,
    string OperatorNamesGlobalBlue, string OperatorNamesPlanet,
    string OperatorNamesOther, string OperatorNamesSelf, string SetOperatorName, string SetMerchantId,
    string SetPortalUrl, string SetPortalUrlHint, string SetMinTotal, string SetMinTotalHint,
    string SetMinIncludesVat) {

  // Every value is passed by parameter name, so reordering the record's positional parameters
  // cannot shift a string into the wrong slot. A new parameter has no default, so it fails to
  // compile until a value is added here. Placeholder counts matter to callers: ReceiptLine,
  // ThresholdWithVat, ThresholdNoVat and IssuedLine each expect two arguments, and VoidedLine
  // expects one. String.Format throws FormatException if it is given fewer arguments than the
  // highest index used. OperatorNames values are display labels for the settings choice.
  private static readonly PosTaxFreeTexts En = new(
    Command: "taxfree",
    CommandHint: "Issue a Tax Free Shopping sheet",
    Title: "Tax Free refund",
    Close: "Close",
    TabIssue: "Issue",
    TabSettings: "Settings",
    Loading: "Loading…",
    NoReceipt: "Receipt: —",
    ReceiptLine: "Receipt {0} · {1}",
    PickOther: "Choose a receipt…",
    PickPlaceholder: "Search by amount or receipt number",
    PickNotFound: "No such receipt",
    Disabled: "Tax Free Shopping is disabled in settings. Use Settings to turn it on.",
    DisabledNoRights: "Tax Free Shopping is disabled. Ask a manager to enable it in Settings.",
    OpenSettings: "Open settings",
    BlockNotSale: "Only a finished sale can be refunded.",
    BlockPending: "Finish or cancel the open sale first.",
    BlockNoLines: "The receipt has no lines to refund.",
    BlockBelowMin: "Total is below the minimum purchase amount.",
    ThresholdWithVat: "Minimum purchase: {0} ({1}) incl. VAT",
    ThresholdNoVat: "Minimum purchase: {0} ({1}) excl. VAT",
    ThresholdNone: "No minimum purchase amount",
    ColItem: "Item",
    ColQty: "Qty",
    ColVat: "VAT",
    ColTotal: "Total",
    ExclService: "not refundable: service",
    ExclExcise: "not refundable: alcohol / tobacco",
    ExclRefunded: "already issued on a previous receipt",
    ExclNoVat: "VAT-exempt",
    GoodsTotal: "Refundable total",
    VatTotal: "VAT total",
    ApproxNote: "VAT and the per-line checks are an estimate; the tax officer recalculates at the counter.",
    TouristTitle: "Tourist",
    TouristName: "Name",
    TouristNameHintLatin: "As in the passport, Latin letters (A–Z)",
    TouristPassport: "Travel-document number",
    PassportCountry: "Country of issue",
    ResidenceCountry: "Country of residence",
    CountryPlaceholder: "Search by country",
    PrivacyNote: "The tourist's personal data is sent to the TaxFree service; the receipt stores only the sheet number and transaction id.",
    ErrName: "Enter the tourist's full name.",
    ErrNameLatin: "The name must be in Latin letters (A–Z).",
    ErrPassport: "Enter the travel-document number.",
    ErrCountry: "Choose the passport country.",
    ErrEaeu: "Residents of EAEU countries are not eligible for the tax refund.",
    OperatorFlow: "Operator portal flow",
    FormNumber: "Sheet number",
    FormNumberHint: "The number printed on the operator's pre-printed sheet",
    PrintSheet: "Print the sheet",
    OpenPortal: "Open the operator portal",
    RecordForm: "Record sheet number",
    DocumentFlow: "Digital service flow",
    DocumentLegal: "A digital sheet is a fiscal document under the member state's law — confirm with the customs operator's rules before offering this flow.",
    IssueDocument: "Issue tax-free sheet",
    IssuedTitle: "Tax-free sheet issued",
    IssuedLine: "Sheet № {0} · transaction {1}",
    Reprint: "Print again",
    ReprintHint: "Prints the customer sheet with a copy of it again",
    VoidButton: "Void sheet",
    VoidConfirm: "Void this tax-free sheet? The operator's service is asked to cancel it — confirm with the tax officer first.",
    VoidReason: "Void reason",
    VoidedLine: "Sheet № {0} is void",
    DoneRecorded: "Sheet number recorded",
    DoneVoided: "Tax-free sheet voided",
    PopupBlocked: "Allow pop-ups for this POS so the operator's portal page can open.",
    ErrorsAlreadyIssued: "A tax-free sheet has already been issued on this receipt.",
    ErrorsNotIssued: "No tax-free sheet has been issued on this receipt.",
    ErrorsNotASale: "Only a finished sale can be refunded.",
    ErrorsEaeuPassport: "Residents of EAEU countries are not eligible for the tax refund.",
    ErrorsLineRefunded: "One or more lines were already issued on a previous receipt.",
    ErrorsGoodsTotalExceedsReceipt: "The refundable total exceeds what is left on the receipt.",
    ErrorsReceiptNotFound: "Receipt not found.",
    ErrorsForbidden: "You don't have permission to refund on this receipt.",
    ErrorsFailed: "The tax-free service request failed. Check the configuration or try again.",
    SetEnabled: "Tax Free Shopping",
    SetEnabledHint: "Enables issuing tax-free sheets from a finished sale",
    SetOperator: "Operator or service",
    OperatorNamesGlobalBlue: "Global Blue (Tax-Free / PTA)",
    OperatorNamesPlanet: "Retail Refund (Planet)",
    OperatorNamesOther: "Other",
    OperatorNamesSelf: "Self-managed (no operator)",
    SetOperatorName: "Operator's name",
    SetMerchantId: "Filling-in system / merchant reference",
    SetPortalUrl: "Operator portal URL",
    SetPortalUrlHint: "https:// address of the operator's digital-service endpoint — the service itself is set up outside this POS",
    SetMinTotal: "Minimum purchase for a refund",
    SetMinTotalHint: "Receipt total must reach this amount",
    SetMinIncludesVat: "The minimum already includes VAT");

  // Static field initializers in one file run in textual order, so this entry captures En only
  // because En is declared above it. If this line moved above En, the table would hold null for
  // "en", and ForCulture would return that null instead of falling back. The key compared is
  // TwoLetterISOLanguageName, so region variants collapse: "en-GB" and "en-US" both give "en" and
  // hit this entry. OrdinalIgnoreCase also lets "EN" match. Anything else misses and gets En:
  // "de-DE" gives "de", which is not a key, and the invariant culture gives "iv", which is not a
  // key either. The table is private and never written after construction.
  private static readonly Dictionary<string, PosTaxFreeTexts> ByLocale =
    new(StringComparer.OrdinalIgnoreCase) { ["en"] = En };

  /// <summary>
  /// Texts for the current UI culture's two-letter language code; falls back to English
  /// for locales without a dedicated text set.
  /// </summary>
  public static PosTaxFreeTexts ForCurrentCulture()
    => ForCulture(System.Globalization.CultureInfo.CurrentUICulture);

  /// <summary>
  /// Texts for a culture's two-letter language code; falls back to English for an unknown
  /// or missing culture.
  /// </summary>
  public static PosTaxFreeTexts ForCulture(System.Globalization.CultureInfo? culture)
    => culture is not null && ByLocale.TryGetValue(culture.TwoLetterISOLanguageName, out var found)
      ? found
      : En;
}
