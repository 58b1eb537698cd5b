namespace Garvora.Orders.Pay;

/// <summary>Strings the flash prints — the calling app passes its localized values.</summary>
public sealed record PaymentTexts(
    string BillMergedRefused = "This bill was merged into {target} — pay that one",
    string PaymentUncertain = "Checking the previous payment — try again in a moment",
    string ActionFailed = "Action failed",
    string NoDetailsNoReceipt = "Order details didn't load — paid without a receipt",
    string FiscalServiceLine = "Service charge",
    string PackagingLine = "Packaging",
    string DeliveryLine = "Delivery",
    string FlashMarkedPaid = "Marked as paid",
    string FiscalPrinted = "Fiscal receipt printed",
    string FiscalViaLanSuffix = " (LAN)",
    string FiscalSkipped = "No fiscal device — receipt not printed",
    string FiscalFailed = "Fiscal receipt failed",
    string EgaisSaleRefused = "{name}: EGAIS fixation is required — sell it at the web register",
    string MarkingSaleRefused = "{name}: a marking code is required in the receipt — sell it at the web register",
    string AlcoholRemoteRefused = "{name}: alcohol can't be sold for delivery or for a pickup ordered remotely — remote sale of alcohol is prohibited.");
