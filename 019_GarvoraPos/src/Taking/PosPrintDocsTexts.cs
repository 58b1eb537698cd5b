using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garvora.Print;

namespace Garvora.Pos.Taking;

/// <summary>The texts of the print-slip settings windows: English defaults, which a translated
/// catalogue replaces by stable PosText keys.</summary>
public sealed class PosPrintDocsTexts
{
    /// <summary>
    /// The one catalogue every property and Catalog read through, asking it for an entry by stable
    /// key with the English wording as the fallback. It is readonly, so an instance stays bound to
    /// the catalogue it was built with; to show the screens in another language, build a new
    /// PosPrintDocsTexts with that catalogue. The properties have no backing fields, so each read
    /// goes back to the catalogue. The key strings, such as "PrintDocsTitle", are what a translated
    /// catalogue matches, so renaming one in this file cuts that text off from its existing
    /// translations even though the English default still shows.
    /// </summary>
    private readonly PosText _t;

    /// <summary>
    /// Passing null, or no argument, falls back to PosText.En, so _t is never null after
    /// construction and no property needs its own null check. Any catalogue passed in is used as
    /// given, with no merging with PosText.En in this class.
    /// </summary>
    public PosPrintDocsTexts(PosText? text = null) => _t = text ?? PosText.En;

    /// <summary>The entry button of the POS screen.</summary>
    public string MenuEntry => _t["PrintDocsMenuEntry", "Printing and slips"];

    /// <summary>The window title.</summary>
    public string Title => _t["PrintDocsTitle", "Print slips"];

    /// <summary>The entry-button title.</summary>
    public string Configure => _t["PrintDocsConfigure", "Set up…"];

    /// <summary>The gesture hint label of the opener buttons (desktop windows).</summary>
    public string LongPress => _t["PrintDocsLongPress", "Long press opens print setup"];

    /// <summary>The gesture hint sentence of a desktop window.</summary>
    public string LongPressHint => _t["PrintDocsLongPressHint",
        "A long press (right click on a computer) on “Bill”, “To kitchen” and the report buttons opens the setup of that document."];

    /// <summary>Closes the window.</summary>
    public string Close => _t["PrintDocsClose", "Close"];

    /// <summary>Back to the list of the window.</summary>
    public string Back => _t["PrintDocsBack", "Back"];

    /// <summary>On a scope tab: this register's value differs from the location's.</summary>
    public string Overridden => _t["PrintDocsOverridden", "Differs from the location"];

    /// <summary>The level selector (location / workplace / register).</summary>
    public string Level => _t["PrintDocsLevel", "Save for"];

    /// <summary>The location level.</summary>
    public string LevelPoint => _t["PrintDocsLevelPoint", "Whole location"];

    /// <summary>The workplace level.</summary>
    public string LevelWorkspace => _t["PrintDocsLevelWorkspace", "This workplace"];

    /// <summary>The register level.</summary>
    public string LevelDevice => _t["PrintDocsLevelDevice", "This register"];

    /// <summary>The tab bar / caption for the location-level scope.</summary>
    public string ScopePoint => _t["PrintDocsScopePoint", "For the whole location"];

    /// <summary>The caption for a workplace scope ({name} — the workplace).</summary>
    public string ScopeWorkspace => _t["PrintDocsScopeWorkspace", "For the workplace “{name}”"];

    /// <summary>The caption for the register scope.</summary>
    public string ScopeDevice => _t["PrintDocsScopeDevice", "For this register"];

    /// <summary>The button of a lower-level scope that clears this level's override.</summary>
    public string Reset => _t["PrintDocsReset", "Same as location"];

    /// <summary>The checkbox of a single setting: take the value from the lower level.</summary>
    public string FieldReset => _t["PrintDocsFieldReset", "Use the inherited value"];

    /// <summary>Where a lower-level setting's value inherited from (the hint under a checkbox):
    /// the built-in defaults of the document catalogue.</summary>
    public string SourceCatalog => _t["PrintDocsSourceCatalog", "default"];

    /// <summary>The legacy receipt settings of the cloud (the value converted from them).</summary>
    public string SourceLegacy => _t["PrintDocsSourceLegacy", "from the receipt settings"];

    /// <summary>The location level.</summary>
    public string SourcePoint => _t["PrintDocsSourcePoint", "location"];

    /// <summary>The workplace level.</summary>
    public string SourceWorkspace => _t["PrintDocsSourceWorkspace", "workplace"];

    /// <summary>The register level.</summary>
    public string SourceDevice => _t["PrintDocsSourceDevice", "this register"];

    /// <summary>The value was edited but not applied yet: one print only.</summary>
    public string SourceOneTime => _t["PrintDocsSourceOneTime", "this print only"];

    /// <summary>The window's tab names.</summary>
    public string TabLook => _t["PrintDocsTabLook", "Look"];

    /// <summary>The window's tab names.</summary>
    public string TabBlocks => _t["PrintDocsTabBlocks", "Contents"];

    /// <summary>The window's tab names.</summary>
    public string TabPrinter => _t["PrintDocsTabPrinter", "Printer and copies"];

    /// <summary>The window's tab names.</summary>
    public string TabAuto => _t["PrintDocsTabAuto", "Auto print"];

    /// <summary>The font-size control caption.</summary>
    public string FontSize => _t["PrintDocsFontSize", "Text size"];

    /// <summary>The per-element size row caption (items / total / …).</summary>
    public string ItemsSize => _t["PrintDocsItemsSize", "Item size"];

    /// <summary>The font-size preset captions (small / normal / large / extra large).</summary>
    public string SizeSmall => _t["PrintDocsSizeSmall", "Small"];

    /// <summary>The font-size preset captions (small / normal / large / extra large).</summary>
    public string SizeNormal => _t["PrintDocsSizeNormal", "Normal"];

    /// <summary>The font-size preset captions (small / normal / large / extra large).</summary>
    public string SizeLarge => _t["PrintDocsSizeLarge", "Large"];

    /// <summary>The font-size preset captions (small / normal / large / extra large).</summary>
    public string SizeXl => _t["PrintDocsSizeXl", "Extra large"];

    /// <summary>The font-size stepper buttons.</summary>
    public string FontSizeLess => _t["PrintDocsFontSizeLess", "Smaller text"];

    /// <summary>The font-size stepper buttons.</summary>
    public string FontSizeMore => _t["PrintDocsFontSizeMore", "Larger text"];

    /// <summary>The font-size preset hints under the stepper.</summary>
    public string FontSizeHintSmall => _t["PrintDocsFontSizeHintSmall",
        "Narrow printer font B: more characters per line. A printer without font B prints it at normal size."];

    /// <summary>The font-size preset hints under the stepper.</summary>
    public string FontSizeHintNormal => _t["PrintDocsFontSizeHintNormal", "Regular printer font."];

    /// <summary>The font-size preset hints under the stepper.</summary>
    public string FontSizeHintLarge => _t["PrintDocsFontSizeHintLarge",
        "Items and the total in double size."];

    /// <summary>The font-size preset hints under the stepper.</summary>
    public string FontSizeHintXl => _t["PrintDocsFontSizeHintXl",
        "The whole document in double size: header, items, total and footer across half the paper width."];

    /// <summary>The font settings label.</summary>
    public string FontFace => _t["PrintDocsFontFace", "Font"];

    /// <summary>The regular printer font.</summary>
    public string FontA => _t["PrintDocsFontA", "Standard (A)"];

    /// <summary>The narrow printer font.</summary>
    public string FontB => _t["PrintDocsFontB", "Compact (B)"];

    /// <summary>The rotation setting.</summary>
    public string Rotate => _t["PrintDocsRotate", "Across the roll"];

    /// <summary>The rotation setting's hint.</summary>
    public string RotateHint => _t["PrintDocsRotateHint", "Only on printers that can turn the print."];

    /// <summary>The header editor caption.</summary>
    public string Header => _t["PrintDocsHeader", "Header"];

    /// <summary>The header editor hint.</summary>
    public string HeaderHint => _t["PrintDocsHeaderHint", "Printed above the items"];

    /// <summary>The footer editor caption.</summary>
    public string Footer => _t["PrintDocsFooter", "Footer"];

    /// <summary>The footer editor hint.</summary>
    public string FooterHint => _t["PrintDocsFooterHint", "Printed under the total"];

    /// <summary>The header/footer “no text” option.</summary>
    public string NoText => _t["PrintDocsNoText", "No text"];

    /// <summary>The order channel setting (the order-ticket routing axis).</summary>
    public string Channel => _t["PrintDocsChannel", "Order channel"];

    /// <summary>The “all channels” option.</summary>
    public string ChannelAll => _t["PrintDocsChannelAll", "All orders"];

    /// <summary>The dine-in channel.</summary>
    public string ChannelHall => _t["PrintDocsChannelHall", "Dine-in"];

    /// <summary>The takeaway channel.</summary>
    public string ChannelTakeaway => _t["PrintDocsChannelTakeaway", "Takeaway"];

    /// <summary>The delivery channel.</summary>
    public string ChannelDelivery => _t["PrintDocsChannelDelivery", "Delivery"];

    /// <summary>The aggregator channel.</summary>
    public string ChannelAggregator => _t["PrintDocsChannelAggregator", "Aggregator"];

    /// <summary>Where the picture prints: over the header (logo) or under the footer.</summary>
    public string ImageTop => _t["PrintDocsImageTop", "Picture on top"];

    /// <summary>Where the picture prints: over the header (logo) or under the footer.</summary>
    public string ImageBottom => _t["PrintDocsImageBottom", "Picture at the bottom"];

    /// <summary>Pick a picture from the files.</summary>
    public string ImageUpload => _t["PrintDocsImageUpload", "Upload a picture"];

    /// <summary>Remove the picture of the document / the logo.</summary>
    public string ImageRemove => _t["PrintDocsImageRemove", "Remove picture"];

    /// <summary>The document uses the location logo instead of its own picture.</summary>
    public string ImageLogo => _t["PrintDocsImageLogo", "Location logo"];

    /// <summary>No picture at all.</summary>
    public string ImageNone => _t["PrintDocsImageNone", "No picture"];

    /// <summary>The picture could not be prepared (not a picture or nothing to print).</summary>
    public string ImageFailed => _t["PrintDocsImageFailed", "Could not prepare the picture — try another file"];

    /// <summary>The per-location picture limit is reached.</summary>
    public string ImageLimit => _t["PrintDocsImageLimit", "No more than {n} pictures per location — remove one first"];

    /// <summary>The per-document language block captions.</summary>
    public string LangPrimary => _t["PrintDocsLangPrimary", "Language"];

    /// <summary>The second language block caption.</summary>
    public string LangSecond => _t["PrintDocsLangSecond", "Second language"];

    /// <summary>The location country preset.</summary>
    public string LangLocation => _t["PrintDocsLangLocation", "Language of the location’s country"];

    /// <summary>The register UI preset.</summary>
    public string LangUi => _t["PrintDocsLangUi", "Register language"];

    /// <summary>The guest language preset.</summary>
    public string LangGuest => _t["PrintDocsLangGuest", "Guest’s language"];

    /// <summary>The “no second language” option.</summary>
    public string LangNone => _t["PrintDocsLangNone", "No second language"];

    /// <summary>The printer block.</summary>
    public string Printer => _t["PrintDocsPrinter", "Printer"];

    /// <summary>The printer source: per kitchen station.</summary>
    public string PrinterByStation => _t["PrintDocsPrinterByStation", "By kitchen stations"];

    /// <summary>The default printer option.</summary>
    public string PrinterRole => _t["PrintDocsPrinterRole", "Default printer"];

    /// <summary>The ask every time option.</summary>
    public string PrinterAsk => _t["PrintDocsPrinterAsk", "Ask every time"];

    /// <summary>The printer group option ({name}).</summary>
    public string PrinterGroup => _t["PrintDocsPrinterGroup", "Printer group “{name}”"];

    /// <summary>The copies stepper label.</summary>
    public string Copies => _t["PrintDocsCopies", "Copies"];

    /// <summary>The document on/off switch.</summary>
    public string Enabled => _t["PrintDocsEnabled", "Print this document"];

    /// <summary>The roll width setting.</summary>
    public string PaperWidth => _t["PrintDocsPaperWidth", "Roll width"];

    /// <summary>The printer reports its own width.</summary>
    public string PaperAuto => _t["PrintDocsPaperAuto", "From the printer"];

    /// <summary>The roll width setting's hint.</summary>
    public string PaperHint => _t["PrintDocsPaperHint",
        "Set it only if the bridge does not know the width of this register’s printer."];

    /// <summary>The hint before the automatic printing events.</summary>
    public string AutoHint => _t["PrintDocsAutoHint", "Print on its own when:"];

    /// <summary>The empty Auto events box: printed only by a button.</summary>
    public string AutoNone => _t["PrintDocsAutoNone", "This document is printed only by a button."];

    /// <summary>The receipt preview caption.</summary>
    public string Preview => _t["PrintDocsPreview", "Preview"];

    /// <summary>The receipt preview roll width caption.</summary>
    public string PreviewWidth => _t["PrintDocsPreviewWidth", "{n} mm"];

    /// <summary>The test print button.</summary>
    public string TestPrint => _t["PrintDocsTestPrint", "Test print"];

    /// <summary>The test print result: sent.</summary>
    public string TestOk => _t["PrintDocsTestOk", "Sent to the printer"];

    /// <summary>The test print result: queued while offline.</summary>
    public string TestQueued => _t["PrintDocsTestQueued",
        "The printer is offline — the test will print when it is back"];

    /// <summary>The test print result: no target printer chosen.</summary>
    public string TestNoPrinter => _t["PrintDocsTestNoPrinter",
        "No printer for this document — choose one on the “Printer and copies” tab"];

    /// <summary>The test print result: no bridge route.</summary>
    public string TestNoBridge => _t["PrintDocsTestNoBridge",
        "No Garvora Bridge on this register or in the location"];

    /// <summary>The test print result: the page did not print.</summary>
    public string TestFailed => _t["PrintDocsTestFailed", "Could not print — check the printer and the bridge"];

    /// <summary>The save button.</summary>
    public string Save => _t["PrintDocsSave", "Save"];

    /// <summary>The save confirmation.</summary>
    public string Saved => _t["PrintDocsSaved", "Saved"];

    /// <summary>The save confirmation: kept offline, the cloud will take it.</summary>
    public string Pending => _t["PrintDocsPending", "Saved on this register, will be sent when online"];

    /// <summary>The PIN waiting.</summary>
    public string Approve => _t["PrintDocsApprove", "Enter manager PIN"];

    /// <summary>The change needs the owner or a manager.</summary>
    public string Denied => _t["PrintDocsDenied", "Only the owner or a manager can change print settings"];

    /// <summary>Saving failed.</summary>
    public string SaveFailed => _t["PrintDocsSaveFailed", "Could not save — try again"];

    /// <summary>The settings changed in between.</summary>
    public string Conflict => _t["PrintDocsConflict", "The settings were changed on another device — open the window again"];

    /// <summary>The list is empty: this register prints none of these documents.</summary>
    public string ListEmpty => _t["PrintDocsListEmpty",
        "This register prints none of these documents yet"];

    /// <summary>A business line not implemented yet.</summary>
    public string Planned => _t["PrintDocsPlanned", "Coming soon"];

    /// <summary>A document this register does not print yet.</summary>
    public string NotOnRegister => _t["PrintDocsNotOnRegister", "This register does not print this document yet"];

    /// <summary>The discard-changes question.</summary>
    public string DiscardTitle => _t["PrintDocsDiscardTitle", "Discard the changes?"];

    /// <summary>Discard-changes buttons.</summary>
    public string DiscardKeep => _t["PrintDocsDiscardKeep", "Keep editing"];

    /// <summary>Discard-changes buttons.</summary>
    public string DiscardDrop => _t["PrintDocsDiscardDrop", "Discard"];

    /// <summary>The cloud refused the print-slip changes of this register: they apply only here.</summary>
    public string CloudRefused => _t["PrintDocsCloudRefused",
        "The cloud did not accept this register's print slip changes: they apply only here, and the website does not know about them. Ask the owner or a manager to make them on the website — or remove them here."];

    /// <summary>The location has no register settings of its own in the cloud yet: the change applies
    /// on this register for now.</summary>
    public string CloudNoFile => _t["PrintDocsCloudNoFile",
        "This location has no register settings of its own in the cloud yet: the change applies on this register. Save the register settings on the website — and it will be sent."];

    /// <summary>The action that forgets the still-unsent changes of this register.</summary>
    public string LocalDrop => _t["PrintDocsLocalDrop", "Remove this register's changes"];

    /// <summary>The question before forgetting the unsent changes.</summary>
    public string LocalDropConfirm => _t["PrintDocsLocalDropConfirm",
        "Remove the print slip changes that have not reached the cloud? This register will print by the location settings again. This cannot be undone."];

    /// <summary>The affirmative of the confirmation above.</summary>
    public string LocalDropYes => _t["PrintDocsLocalDropYes", "Remove"];

    /// <summary>The negative of the confirmation above.</summary>
    public string LocalKeep => _t["PrintDocsLocalKeep", "Keep"];

    /// <summary>A document group title by its stable key.</summary>
    public string Catalog(string key) => key switch
    {
        "printDocs.group.pos" => _t["PrintDocsGroupPos", "Guest and floor"],
        "printDocs.group.kitchen" => _t["PrintDocsGroupKitchen", "Kitchen"],
        "printDocs.group.delivery" => _t["PrintDocsGroupDelivery", "Delivery and pickup"],
        "printDocs.group.money" => _t["PrintDocsGroupMoney", "Shift and cash"],
        "printDocs.group.hotel" => _t["PrintDocsGroupHotel", "Hotel"],
        "printDocs.group.system" => _t["PrintDocsGroupSystem", "Service"],

        // Documents. Titles and hints

        "printDocs.doc.pos.precheck" => _t["PrintDocsDocPosPrecheck", "Guest bill"],
        "printDocs.doc.pos.precheck.hint" => _t["PrintDocsDocPosPrecheckHint", "The bill for the whole table before payment"],
        "printDocs.doc.pos.guest-memo" => _t["PrintDocsDocPosGuestMemo", "Single guest bill"],
        "printDocs.doc.pos.guest-memo.hint" => _t["PrintDocsDocPosGuestMemoHint", "One guest's share of a split bill"],
        "printDocs.doc.pos.receipt-copy" => _t["PrintDocsDocPosReceiptCopy", "Receipt copy"],
        "printDocs.doc.pos.receipt-copy.hint" => _t["PrintDocsDocPosReceiptCopyHint", "Non-fiscal copy of a sale"],
        "printDocs.doc.pos.refund-copy" => _t["PrintDocsDocPosRefundCopy", "Refund copy"],
        "printDocs.doc.pos.refund-copy.hint" => _t["PrintDocsDocPosRefundCopyHint", "Non-fiscal copy of a refund"],
        "printDocs.doc.pos.gift-receipt" => _t["PrintDocsDocPosGiftReceipt", "Gift receipt"],
        "printDocs.doc.pos.gift-receipt.hint" => _t["PrintDocsDocPosGiftReceiptHint", "Items without prices and an exchange code"],
        "printDocs.doc.pos.order-ticket" => _t["PrintDocsDocPosOrderTicket", "Order number ticket"],
        "printDocs.doc.pos.order-ticket.hint" => _t["PrintDocsDocPosOrderTicketHint", "Number the guest waits for at the counter"],
        "printDocs.doc.pos.waitlist-ticket" => _t["PrintDocsDocPosWaitlistTicket", "Waitlist ticket"],
        "printDocs.doc.pos.waitlist-ticket.hint" => _t["PrintDocsDocPosWaitlistTicketHint", "Place in the table waitlist"],
        "printDocs.doc.pos.voucher" => _t["PrintDocsDocPosVoucher", "Gift card, voucher, coupon"],
        "printDocs.doc.pos.voucher.hint" => _t["PrintDocsDocPosVoucherHint", "Slip with the code and balance"],
        "printDocs.doc.pos.wifi" => _t["PrintDocsDocPosWifi", "Wi-Fi slip"],
        "printDocs.doc.pos.wifi.hint" => _t["PrintDocsDocPosWifiHint", "Network name and password for the guest"],
        "printDocs.doc.kitchen.ticket" => _t["PrintDocsDocKitchenTicket", "Kitchen ticket"],
        "printDocs.doc.kitchen.ticket.hint" => _t["PrintDocsDocKitchenTicketHint", "Station ticket: new order, add-on, void, RUSH"],
        "printDocs.doc.kitchen.reprint" => _t["PrintDocsDocKitchenReprint", "Kitchen reprint"],
        "printDocs.doc.kitchen.reprint.hint" => _t["PrintDocsDocKitchenReprintHint", "Repeat of a station ticket"],
        "printDocs.doc.kitchen.order-copy" => _t["PrintDocsDocKitchenOrderCopy", "Order changes and service copy"],
        "printDocs.doc.kitchen.order-copy.hint" => _t["PrintDocsDocKitchenOrderCopyHint", "Order without prices for the waiter at the register"],
        "printDocs.doc.kitchen.message" => _t["PrintDocsDocKitchenMessage", "Message to the kitchen"],
        "printDocs.doc.kitchen.message.hint" => _t["PrintDocsDocKitchenMessageHint", "Free text to stations"],
        "printDocs.doc.kitchen.move" => _t["PrintDocsDocKitchenMove", "Items moved"],
        "printDocs.doc.kitchen.move.hint" => _t["PrintDocsDocKitchenMoveHint", "Station tickets when items move between tables"],
        "printDocs.doc.kitchen.expo" => _t["PrintDocsDocKitchenExpo", "Expo runner"],
        "printDocs.doc.kitchen.expo.hint" => _t["PrintDocsDocKitchenExpoHint", "Whole order for the pass"],
        "printDocs.doc.kitchen.course" => _t["PrintDocsDocKitchenCourse", "Fire course"],
        "printDocs.doc.kitchen.course.hint" => _t["PrintDocsDocKitchenCourseHint", "Signal to cook the next course"],
        "printDocs.doc.kitchen.stoplist" => _t["PrintDocsDocKitchenStoplist", "Stop list"],
        "printDocs.doc.kitchen.stoplist.hint" => _t["PrintDocsDocKitchenStoplistHint", "Items that ran out"],
        "printDocs.doc.delivery.slip" => _t["PrintDocsDocDeliverySlip", "Delivery and pickup slip"],
        "printDocs.doc.delivery.slip.hint" => _t["PrintDocsDocDeliverySlipHint", "Address, phone and items for the courier"],
        "printDocs.doc.delivery.manifest" => _t["PrintDocsDocDeliveryManifest", "Package manifest"],
        "printDocs.doc.delivery.manifest.hint" => _t["PrintDocsDocDeliveryManifestHint", "Order items inside the bag, checked at handover"],
        "printDocs.doc.delivery.label" => _t["PrintDocsDocDeliveryLabel", "Package label"],
        "printDocs.doc.delivery.label.hint" => _t["PrintDocsDocDeliveryLabelHint", "Label printer sticker for a bag or box"],
        "printDocs.doc.money.x-report" => _t["PrintDocsDocMoneyXReport", "X report"],
        "printDocs.doc.money.x-report.hint" => _t["PrintDocsDocMoneyXReportHint", "Shift totals without closing"],
        "printDocs.doc.money.z-report" => _t["PrintDocsDocMoneyZReport", "Z report"],
        "printDocs.doc.money.z-report.hint" => _t["PrintDocsDocMoneyZReportHint", "Shift totals at closing"],
        "printDocs.doc.money.day-summary" => _t["PrintDocsDocMoneyDaySummary", "Day summary"],
        "printDocs.doc.money.day-summary.hint" => _t["PrintDocsDocMoneyDaySummaryHint", "Sales of the day for all registers"],
        "printDocs.doc.money.waiter-report" => _t["PrintDocsDocMoneyWaiterReport", "Waiter report"],
        "printDocs.doc.money.waiter-report.hint" => _t["PrintDocsDocMoneyWaiterReportHint", "Sales and tips of one waiter"],
        "printDocs.doc.money.cash-in" => _t["PrintDocsDocMoneyCashIn", "Cash in"],
        "printDocs.doc.money.cash-in.hint" => _t["PrintDocsDocMoneyCashInHint", "Slip for cash put into the drawer"],
        "printDocs.doc.money.cash-out" => _t["PrintDocsDocMoneyCashOut", "Cash out, drop, collection"],
        "printDocs.doc.money.cash-out.hint" => _t["PrintDocsDocMoneyCashOutHint", "Slip for cash taken from the drawer"],
        "printDocs.doc.money.open-bills" => _t["PrintDocsDocMoneyOpenBills", "Open bills"],
        "printDocs.doc.money.open-bills.hint" => _t["PrintDocsDocMoneyOpenBillsHint", "Bills not paid yet"],
        "printDocs.doc.money.writeoff" => _t["PrintDocsDocMoneyWriteoff", "Write-off slip"],
        "printDocs.doc.money.writeoff.hint" => _t["PrintDocsDocMoneyWriteoffHint", "Items written off from the register"],
        "printDocs.doc.money.staff-meal" => _t["PrintDocsDocMoneyStaffMeal", "Staff meal"],
        "printDocs.doc.money.staff-meal.hint" => _t["PrintDocsDocMoneyStaffMealHint", "Meals of the staff for the shift"],
        "printDocs.doc.money.timesheet" => _t["PrintDocsDocMoneyTimesheet", "Shift timesheet"],
        "printDocs.doc.money.timesheet.hint" => _t["PrintDocsDocMoneyTimesheetHint", "Hours of the staff for the shift"],
        "printDocs.doc.hotel.folio" => _t["PrintDocsDocHotelFolio", "Room folio"],
        "printDocs.doc.hotel.folio.hint" => _t["PrintDocsDocHotelFolioHint", "Charges and payments of a stay on a receipt roll"],
        "printDocs.doc.hotel.room-charge" => _t["PrintDocsDocHotelRoomCharge", "Room charge"],
        "printDocs.doc.hotel.room-charge.hint" => _t["PrintDocsDocHotelRoomChargeHint", "Charge to the room with the guest signature"],
        "printDocs.doc.hotel.welcome" => _t["PrintDocsDocHotelWelcome", "Welcome note"],
        "printDocs.doc.hotel.welcome.hint" => _t["PrintDocsDocHotelWelcomeHint", "Room, Wi-Fi, breakfast hours"],
        "printDocs.doc.hotel.checkout" => _t["PrintDocsDocHotelCheckout", "Check-out"],
        "printDocs.doc.hotel.checkout.hint" => _t["PrintDocsDocHotelCheckoutHint", "Final bill at check-out"],
        "printDocs.doc.hotel.deposit" => _t["PrintDocsDocHotelDeposit", "Deposit and prepayment"],
        "printDocs.doc.hotel.deposit.hint" => _t["PrintDocsDocHotelDepositHint", "Slip for a deposit or prepayment"],
        "printDocs.doc.hotel.breakfast" => _t["PrintDocsDocHotelBreakfast", "Breakfast voucher"],
        "printDocs.doc.hotel.breakfast.hint" => _t["PrintDocsDocHotelBreakfastHint", "Breakfast for the room and dates"],
        "printDocs.doc.hotel.room-card" => _t["PrintDocsDocHotelRoomCard", "Room card"],
        "printDocs.doc.hotel.room-card.hint" => _t["PrintDocsDocHotelRoomCardHint", "Room number and stay dates"],
        "printDocs.doc.hotel.service-request" => _t["PrintDocsDocHotelServiceRequest", "Room service and housekeeping request"],
        "printDocs.doc.hotel.service-request.hint" => _t["PrintDocsDocHotelServiceRequestHint", "Request for a service team"],
        "printDocs.doc.hotel.minibar" => _t["PrintDocsDocHotelMinibar", "Minibar sheet"],
        "printDocs.doc.hotel.minibar.hint" => _t["PrintDocsDocHotelMinibarHint", "What to check and refill"],
        "printDocs.doc.system.test-page" => _t["PrintDocsDocSystemTestPage", "Test page"],
        "printDocs.doc.system.test-page.hint" => _t["PrintDocsDocSystemTestPageHint", "Check the printer, width and characters"],

        // Content blocks

        "printDocs.block.tips" => _t["PrintDocsBlockTips", "Tip suggestions"],
        "printDocs.block.payQr" => _t["PrintDocsBlockPayQr", "QR code to pay the bill"],
        "printDocs.block.billCode" => _t["PrintDocsBlockBillCode", "Bill code"],
        "printDocs.block.mergeLines" => _t["PrintDocsBlockMergeLines", "Merge identical lines"],
        "printDocs.block.bigTotal" => _t["PrintDocsBlockBigTotal", "Large total"],
        "printDocs.block.footerCode" => _t["PrintDocsBlockFooterCode", "Code at the bottom (QR or barcode)"],
        "printDocs.block.tipLine" => _t["PrintDocsBlockTipLine", "Tip line to fill in"],
        "printDocs.block.signature" => _t["PrintDocsBlockSignature", "Signature line"],
        "printDocs.block.rush" => _t["PrintDocsBlockRush", "RUSH mark"],
        "printDocs.block.table" => _t["PrintDocsBlockTable", "Table"],
        "printDocs.block.waiter" => _t["PrintDocsBlockWaiter", "Waiter"],
        "printDocs.block.time" => _t["PrintDocsBlockTime", "Print time"],
        "printDocs.block.orderType" => _t["PrintDocsBlockOrderType", "Order type"],
        "printDocs.block.guests" => _t["PrintDocsBlockGuests", "Number of guests"],
        "printDocs.block.otherStations" => _t["PrintDocsBlockOtherStations", "Also in this order (other stations)"],
        "printDocs.block.items" => _t["PrintDocsBlockItems", "Items"],
        "printDocs.block.route" => _t["PrintDocsBlockRoute", "Route QR code"],
        "printDocs.block.hours" => _t["PrintDocsBlockHours", "By hour"],
        "printDocs.block.byStaff" => _t["PrintDocsBlockByStaff", "By staff"],
        "printDocs.block.top" => _t["PrintDocsBlockTop", "Top items"],
        "printDocs.block.meals" => _t["PrintDocsBlockMeals", "List of meals"],
        "printDocs.block.guestName" => _t["PrintDocsBlockGuestName", "Guest name"],
        "printDocs.block.details" => _t["PrintDocsBlockDetails", "Charge lines"],
        "printDocs.block.payments" => _t["PrintDocsBlockPayments", "Payments"],
        "printDocs.block.positions" => _t["PrintDocsBlockPositions", "Items"],
        "printDocs.block.stub" => _t["PrintDocsBlockStub", "Cashier stub"],
        "printDocs.block.stayQr" => _t["PrintDocsBlockStayQr", "\"My room\" QR"],
        "printDocs.block.pin" => _t["PrintDocsBlockPin", "Room code"],
        "printDocs.block.wifi" => _t["PrintDocsBlockWifi", "Wi-Fi"],
        "printDocs.block.breakfast" => _t["PrintDocsBlockBreakfast", "Breakfast"],
        "printDocs.block.guestSignature" => _t["PrintDocsBlockGuestSignature", "Guest signature"],
        "printDocs.block.stay" => _t["PrintDocsBlockStay", "Room and dates"],
        "printDocs.block.cashierSignature" => _t["PrintDocsBlockCashierSignature", "Cashier signature"],
        "printDocs.block.perGuest" => _t["PrintDocsBlockPerGuest", "Voucher per guest"],
        "printDocs.block.breakfastHours" => _t["PrintDocsBlockBreakfastHours", "Breakfast hours"],
        "printDocs.block.plan" => _t["PrintDocsBlockPlan", "Meal plan"],
        "printDocs.block.dates" => _t["PrintDocsBlockDates", "Dates and nights"],
        "printDocs.block.note" => _t["PrintDocsBlockNote", "Notes"],
        "printDocs.block.assignee" => _t["PrintDocsBlockAssignee", "Assigned to"],
        "printDocs.block.check" => _t["PrintDocsBlockCheck", "Check box"],
        "printDocs.block.refilledBy" => _t["PrintDocsBlockRefilledBy", "\"Refilled by\" line"],

        // Automatic events

        "printDocs.event.orderSent" => _t["PrintDocsEventOrderSent", "Order sent to the kitchen"],
        "printDocs.event.orderPaid" => _t["PrintDocsEventOrderPaid", "Order paid"],
        "printDocs.event.orderCreated" => _t["PrintDocsEventOrderCreated", "Order created"],
        "printDocs.event.orderReady" => _t["PrintDocsEventOrderReady", "Order ready"],
        "printDocs.event.shiftOpened" => _t["PrintDocsEventShiftOpened", "Shift opened"],
        "printDocs.event.shiftClosed" => _t["PrintDocsEventShiftClosed", "Shift closed"],
        "printDocs.event.cashMoved" => _t["PrintDocsEventCashMoved", "Cash in or out"],
        "printDocs.event.guestCheckin" => _t["PrintDocsEventGuestCheckin", "Guest checked in"],
        "printDocs.event.guestCheckout" => _t["PrintDocsEventGuestCheckout", "Guest checked out"],

        // The designer's sample menu and strings

        "printDocs.sample.khachapuriAdjaruli" => _t["PrintDocsSampleKhachapuriAdjaruli", "Khachapuri Adjaruli"],
        "printDocs.sample.khachapuri" => _t["PrintDocsSampleKhachapuri", "Khachapuri"],
        "printDocs.sample.mtsvadi" => _t["PrintDocsSampleMtsvadi", "Mtsvadi"],
        "printDocs.sample.lemonade" => _t["PrintDocsSampleLemonade", "Lemonade"],
        "printDocs.sample.khinkali" => _t["PrintDocsSampleKhinkali", "Khinkali"],
        "printDocs.sample.lobio" => _t["PrintDocsSampleLobio", "Lobio"],
        "printDocs.sample.omelette" => _t["PrintDocsSampleOmelette", "Omelette"],
        "printDocs.sample.coffee" => _t["PrintDocsSampleCoffee", "Coffee"],
        "printDocs.sample.mineralWater" => _t["PrintDocsSampleMineralWater", "Mineral water"],
        "printDocs.sample.cola" => _t["PrintDocsSampleCola", "Cola"],
        "printDocs.sample.chocolate" => _t["PrintDocsSampleChocolate", "Chocolate"],
        "printDocs.sample.extraEgg" => _t["PrintDocsSampleExtraEgg", "extra egg"],
        "printDocs.sample.medium" => _t["PrintDocsSampleMedium", "medium"],
        "printDocs.sample.noButter" => _t["PrintDocsSampleNoButter", "no butter"],
        "printDocs.sample.noOnion" => _t["PrintDocsSampleNoOnion", "no onion"],
        "printDocs.sample.nutAllergy" => _t["PrintDocsSampleNutAllergy", "Table 7: allergy to nuts"],
        "printDocs.sample.stationHot" => _t["PrintDocsSampleStationHot", "Hot"],
        "printDocs.sample.stationGrill" => _t["PrintDocsSampleStationGrill", "Grill"],
        "printDocs.sample.stationKitchen" => _t["PrintDocsSampleStationKitchen", "Kitchen"],
        "printDocs.sample.bar" => _t["PrintDocsSampleBar", "Bar"],
        "printDocs.sample.bread" => _t["PrintDocsSampleBread", "Bread"],
        "printDocs.sample.spoiled" => _t["PrintDocsSampleSpoiled", "Spoiled"],
        "printDocs.sample.address" => _t["PrintDocsSampleAddress", "12 Rustaveli Ave, apt 5"],
        "printDocs.sample.breakfastHours" => _t["PrintDocsSampleBreakfastHours", "07:30–10:30, 1st floor"],
        "printDocs.sample.nino" => _t["PrintDocsSampleNino", "Nino"],
        "printDocs.sample.giorgi" => _t["PrintDocsSampleGiorgi", "Giorgi"],
        "printDocs.sample.ana" => _t["PrintDocsSampleAna", "Ana"],
        "printDocs.sample.anna" => _t["PrintDocsSampleAnna", "Anna"],
        "printDocs.sample.guestName" => _t["PrintDocsSampleGuestName", "A. Guest"],
        "printDocs.sample.guest" => _t["PrintDocsSampleGuest", "Guest"],

        _ => null,
    };

    /// <summary>Named substitution, like PosText.Fill.</summary>
    public static string Fill(string template, params (string name, object? value)[] args)
        => PosText.Fill(template, args);
}
