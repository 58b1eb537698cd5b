/*
 * Supplies the captions printed on kitchen work tickets and item labels. Each property reads a
 * PosText lookup under a fixed key, with an English caption passed alongside. The constructor
 * picks the PosText once, and every property queries it again on each read, so nothing is cached
 * here.
 */
namespace Garvora.Pos.Taking
{
    /// <summary>
    /// Thermal-paper captions printed onto the work tickets themselves,
    /// English by default.
    /// </summary>
    public sealed class KitchenPaperTexts
    {
        /// <summary>
        /// Set once in the constructor, where a null argument is replaced by PosText.En.
        /// </summary>
        private readonly PosText _t;
        public KitchenPaperTexts(PosText? text = null) => _t = text ?? PosText.En;

        public string TicketTitle => _t["KitchenPaperTicketTitle", "KITCHEN TICKET"];
        public string TicketAddition => _t["KitchenPaperTicketAddition", "ADD-ON"];
        public string TicketVoid => _t["KitchenPaperTicketVoid", "VOID"];
        public string TicketReprint => _t["KitchenPaperTicketReprint", "REPRINT"];
        public string TicketPrep => _t["KitchenPaperTicketPrep", "PREP AHEAD"];
        public string TicketRush => _t["KitchenPaperTicketRush", "RUSH"];
        /// <summary>
        /// Captions holding {n} or {i} come back with those tokens untouched, because this class
        /// fills in no numbers. The caller must replace them itself: LabelItemOf with {i}=2 and
        /// {n}=5 should read "Item 2 of 5".
        /// </summary>
        public string TicketFireCourse => _t["KitchenPaperTicketFireCourse", "FIRE COURSE {n}"];
        public string TicketOrder => _t["KitchenPaperTicketOrder", "ORDER"];
        public string TicketServiceCopy => _t["KitchenPaperTicketServiceCopy", "COPY"];
        public string TicketKitchen => _t["KitchenPaperTicketKitchen", "KITCHEN"];
        public string TicketTable => _t["KitchenPaperTicketTable", "Table"];
        public string TicketWaiter => _t["KitchenPaperTicketWaiter", "Waiter"];
        public string TicketGuest => _t["KitchenPaperTicketGuest", "Guest"];
        public string TicketCourse => _t["KitchenPaperTicketCourse", "Course"];
        public string TicketAllergens => _t["KitchenPaperTicketAllergens", "Allergens"];
        public string TicketDiet => _t["KitchenPaperTicketDiet", "Diet"];
        public string TicketOrderNote => _t["KitchenPaperTicketOrderNote", "Order note"];
        public string TicketItemsTotal => _t["KitchenPaperTicketItemsTotal", "Items: {n}"];
        public string TicketAlsoInOrder => _t["KitchenPaperTicketAlsoInOrder", "Also in order"];
        public string TicketGuestAllergy => _t["KitchenPaperTicketGuestAllergy", "GUEST ALLERGY"];
        public string TicketAllergyContains => _t["KitchenPaperTicketAllergyContains", "CONTAINS"];

        public string LabelAllergy => _t["KitchenPaperLabelAllergy", "ALLERGY"];
        public string LabelGuest => _t["KitchenPaperLabelGuest", "Guest"];
        public string LabelItemOf => _t["KitchenPaperLabelItemOf", "Item {i} of {n}"];
        public string LabelBagOf => _t["KitchenPaperLabelBagOf", "BAG {i} OF {n}"];
        public string LabelContents => _t["KitchenPaperLabelContents", "Contents:"];
    }
}
