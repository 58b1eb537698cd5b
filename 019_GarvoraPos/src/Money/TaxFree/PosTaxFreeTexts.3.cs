/*
 * Supplies the default English wording for the Tax Free flow of the point of sale: picking a
 * receipt, the reasons a receipt may not qualify, the item and VAT table, entering the tourist's
 * passport data and the form number, issuing and cancelling a form, location settings, and the
 * labels of the printed document. All of it is set in the single parameterless constructor, so a
 * new instance already carries the complete default text set. The strings hold only words; brace
 * tokens such as {number}, {amount}, {name} and {date} are left in place for callers to fill.
 */
namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// All visible text and error strings of the Tax Free screens.
/// </summary>
public sealed partial record PosTaxFreeTexts
{
    /// <summary>
    /// Gives each text member one string literal, with no inputs and no branching, so the result is
    /// the same for every instance built this way.
    /// </summary>
    public PosTaxFreeTexts()
    {
        iie = "Tax Free";
        iif = "VAT refund form for a tourist: data from the receipt, form number on record";
        iig = "Tax Free";
        iih = "Close";
        iii = "Form";
        iij = "Settings";
        iik = "Loading receipts…";
        iil = "Pick a receipt by its number.";
        // This is a plain literal, not an interpolated string, so {number} stays in the text
        // exactly as written and must be replaced by whoever shows it.
        iim = "Receipt #{number}";
        iin = "Another receipt";
        iio = "Receipt number";
        iip = "No receipt with this number at this location.";
        // This and the next string describe the same condition in two wordings: one tells the
        // reader to turn the feature on, the other to ask the owner or a manager.
        iiq = "Tax Free is off for this location. Turn it on once the shop is registered with a Tax Free operator.";
        iir = "Tax Free is off for this location. Ask the owner or a manager to turn it on.";
        iis = "Open settings";
        iit = "Tax Free applies to a sale receipt only.";
        iiu = "The receipt is still waiting to be sent — try again once it has a number.";
        iiv = "Nothing on this receipt qualifies: no goods with VAT left.";
        iiw = "The purchase is below the Tax Free minimum.";
        // These two lines differ only in whether the minimum includes VAT; nothing in this
        // constructor picks between them.
        iix = "Minimum: {amount} including VAT";
        iiy = "Minimum: {amount} excluding VAT";
        iiz = "No minimum set — check the operator’s rules.";
        ija = "Item";
        ijb = "Qty";
        ijc = "VAT";
        ijd = "Amount";
        ije = "service";
        ijf = "excise goods";
        ijg = "returned";
        ijh = "no VAT";
        iji = "Goods";
        ijj = "VAT";
        // The wording describes a proportional split, e.g. 200 of VAT over lines of 300 and 100
        // would read as 150 and 50, which is why it asks the user to check the result.
        ijk = "The receipt has several VAT rates without a rate per line: VAT is split by line amount — check it.";
        ijl = "Tourist";
        ijm = "Full name as in the passport";
        ijn = "Latin letters, as in the passport.";
        ijo = "Passport number";
        ijp = "Passport issued by";
        ijq = "Country of residence";
        ijr = "Choose a country";
        // The text promises that only the country and the last 4 characters stay on the receipt;
        // ikk repeats that the name and passport must be entered again.
        ijs = "The full passport number only goes onto the printout; the receipt keeps the country and the last 4 characters.";
        ijt = "Enter the name.";
        iju = "Latin letters only, as in the passport.";
        ijv = "Check the passport number.";
        ijw = "Choose the country.";
        ijx = "A passport of an EAEU country does not qualify for a VAT refund.";
        ijy = "Issue the form in the operator’s portal or app, then enter its number here.";
        ijz = "Form number";
        ika = "As printed on the operator’s form.";
        ikb = "Print purchase data";
        ikc = "Open operator portal";
        ikd = "Save form number";
        ike = "The shop issues the VAT compensation document itself; customs stamps it at departure.";
        ikf = "Only for shops on the Ministry of Industry and Trade list; you pass the data to your Tax Free operator under your contract (Tax Code art. 169.1).";
        ikg = "Issue and print";
        ikh = "Tax Free issued";
        // Three tokens, {name}, {number} and {date}, share one line, and each must be replaced on
        // its own.
        iki = "{name} № {number} · {date}";
        ikj = "Print again";
        ikk = "Enter the tourist’s name and passport again — they are not stored.";
        ikl = "Cancel form";
        ikm = "Cancel Tax Free № {number}? Do the same at the operator.";
        ikn = "Reason (optional)";
        iko = "Cancelled {date}";
        ikp = "Tax Free saved on the receipt";
        ikq = "Tax Free cancelled";
        ikr = "The browser blocked the print window — allow pop-ups for this site.";
        iks = "This receipt already has a Tax Free form. Cancel it first.";
        ikt = "There is no active Tax Free form on this receipt.";
        // Same wording as iit; likewise ikv repeats ijx, and iig and ily repeat iie, so each can
        // be changed without touching the others.
        iku = "Tax Free applies to a sale receipt only.";
        ikv = "A passport of an EAEU country does not qualify for a VAT refund.";
        ikw = "Some items have been returned — reopen the receipt.";
        ikx = "The amount is larger than what is left on the receipt — reopen it.";
        iky = "Receipt not found.";
        ikz = "Your role cannot issue receipts at this location.";
        ila = "Could not save. Check the connection and try again.";
        ilb = "This location issues Tax Free";
        ilc = "Off by default. The “Tax Free” command appears once you add it to the screen in design mode.";
        ild = "Who issues the form";
        ile = "Global Blue";
        ilf = "Planet";
        ilg = "Another operator";
        ilh = "The shop itself (document)";
        ili = "Operator name";
        ilj = "Shop ID at the operator";
        ilk = "Operator portal link";
        ill = "https:// — opens next to the form.";
        ilm = "Minimum purchase per receipt";
        iln = "Leave empty to use the country rule (when it is confirmed).";
        ilo = "Minimum includes VAT";
        // Two tokens, {amount} and {name}, fill one sentence; ilq reuses {name} for the list of
        // differing sources.
        ilp = "Country rule: from {amount}, source — {name}.";
        ilq = "Country rule not confirmed (sources differ: {name}) — enter the minimum from your operator.";
        ilr = "Russia: the shop issues the document itself in free form; the number is assigned in order.";
        ils = "There is no direct connection to the operator yet: operators share their API only with shops under contract.";
        ilt = "Save";
        ilu = "Saved";
        ilv = "Could not save the settings.";
        ilw = "Tax Free № {number}";
        ilx = "Tax Free cancelled";
        ily = "Tax Free";
        ilz = "This receipt has Tax Free № {number}. After the return, cancel the form here and at the operator.";
        // Two printout titles follow, paired the same way as imc and imd: a document issued by the
        // shop itself versus purchase data for an operator.
        ima = "Document (receipt) for VAT compensation";
        imb = "Tax Free — purchase data";
        imc = "Document number and date";
        imd = "Form number and date";
        ime = "Cash receipt number and date";
        imf = "Seller";
        img = "Tax ID";
        imh = "Address";
        imi = "Shop ID at the operator";
        imj = "Operator";
        imk = "Full name";
        iml = "Passport number";
        imm = "Passport issued by";
        imn = "Country of residence";
        imo = "No.";
        imp = "Goods";
        imq = "Article";
        imr = "Unit";
        ims = "Qty";
        imt = "VAT";
        imu = "Amount incl. VAT";
        imv = "pcs";
        imw = "Total";
        // The closing labels name the customs mark and the seller and buyer of the printout.
        imx = "Customs mark";
        imy = "Seller";
        imz = "Buyer";
    }
}
