/*
 * Supplies the warehouse transfers screen's texts through one GarvoraStringTable over this
 * assembly's resources, with its own base name and table id. Entry names are constants in Keys,
 * the same names appear as an array in AllKeys, and each entry has one accessor. Accessors without
 * values read plain text through Table.Get. Those with values call Table.Format and label each
 * value with a placeholder name such as "name", "n", "fact" or "plan". RegisterTable hands Table
 * to GarvoraStrings when the module loads, after static initialisation has created it.
 */
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

/// <summary>
/// UI texts of the TSD warehouse transfers scenario (<see cref="Garvora.Tsd.UI.MovesScreen"/>): the
/// forwarding menu, the incoming list, the destination choice, the card (sender, lines and the
/// state badge), the receipt "submit for posting", plus the parts of the damages scenario the
/// screen reuses (per-line write-off with photo, refund on request).
///
/// Registered into the kernel table collection by a module initializer: as soon as the host loads
/// the assembly, the texts are visible through <see cref="GarvoraStrings"/>
/// with no action on the <c>ClientApp</c> side.
/// </summary>
public static class MovesStrings
{
    /// <summary>Table of the kernel localization mechanism.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(MovesStrings).Assembly,
        "Garvora.Tsd.Strings.MovesStrings", "tsdMoves");

    /// <summary>
    /// Every key of this table, in the order of <see cref="Keys"/>.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        "ToWarehouse", "PickDestination", "NoOtherWarehouses", "Change", "Send", "Sent",
        "IncomingTitle", "IncomingEmpty", "FromWarehouse", "ItemsQty",
        "StateInTransit", "StateReceiving", "StateReceived", "SavedCopy", "Refresh", "Accept", "Accepted",
        "PlanFact", "NotInPlan", "BlindHint", "DiscrepancyTitle", "AllMatches", "ShortList", "SurplusList", "ExtraList",
        "AcceptAnyway",
        "Reason", "ReasonSpoilage", "ReasonDefect", "ReasonExpired", "ReasonMissort", "ReasonCustom", "CustomReason",
        "ExpiredTitle", "ExpiresToday", "BatchUntil",
        "WriteOff", "PhotoNeeded", "PhotoTitle", "TakePhoto", "WithoutPhoto", "Photo", "PhotoWaiting", "PhotoFailed", "Remove",
        "Supplier", "PickSupplier", "NoSuppliers", "ByReceipt", "NoReceipt", "ReceiptLabel", "ReturnTo", "OfReceived",
        "OverReceived", "SubmittedForPost", "SubmittedOffline", "WaitPhotos", "NoData",
    ];

    /// <summary>
    /// The groups follow the order of AllKeys. A new entry needs its constant here, the same string
    /// in AllKeys and an accessor, since no code checks that they agree.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// These are const fields, so callers in other assemblies get the value built in at compile
        /// time, and changing a value means recompiling them.
        /// </summary>
        public const string ToWarehouse = "ToWarehouse", PickDestination = "PickDestination", NoOtherWarehouses = "NoOtherWarehouses",
            Change = "Change", Send = "Send", Sent = "Sent";

        /// <summary>
        /// StateInTransit, StateReceiving and StateReceived are three separate fixed texts. The
        /// caller chooses which one to show; this class only looks them up.
        /// </summary>
        public const string IncomingTitle = "IncomingTitle", IncomingEmpty = "IncomingEmpty", FromWarehouse = "FromWarehouse", ItemsQty = "ItemsQty",
            StateInTransit = "StateInTransit", StateReceiving = "StateReceiving", StateReceived = "StateReceived",
            SavedCopy = "SavedCopy", Refresh = "Refresh", Accept = "Accept", Accepted = "Accepted";

        /// <summary>
        /// ShortList, SurplusList and ExtraList each take one list value under "list", so joining
        /// the line names into a single value is left to the caller.
        /// </summary>
        public const string PlanFact = "PlanFact", NotInPlan = "NotInPlan", BlindHint = "BlindHint", DiscrepancyTitle = "DiscrepancyTitle",
            AllMatches = "AllMatches", ShortList = "ShortList", SurplusList = "SurplusList", ExtraList = "ExtraList";

        public const string AcceptAnyway = "AcceptAnyway";

        /// <summary>
        /// ReasonCustom and CustomReason are distinct keys. Mixing them up at a call site still
        /// compiles and only shows the other text.
        /// </summary>
        public const string Reason = "Reason", ReasonSpoilage = "ReasonSpoilage", ReasonDefect = "ReasonDefect", ReasonExpired = "ReasonExpired",
            ReasonMissort = "ReasonMissort", ReasonCustom = "ReasonCustom", CustomReason = "CustomReason";

        public const string ExpiredTitle = "ExpiredTitle", ExpiresToday = "ExpiresToday", BatchUntil = "BatchUntil";

        /// <summary>
        /// PhotoNeeded and PhotoWaiting take a count under "n", PhotoFailed takes a reason under
        /// "reason", and PhotoTitle takes a name. The rest are fixed labels.
        /// </summary>
        public const string WriteOff = "WriteOff", PhotoNeeded = "PhotoNeeded", PhotoTitle = "PhotoTitle",
            TakePhoto = "TakePhoto", WithoutPhoto = "WithoutPhoto", Photo = "Photo", PhotoWaiting = "PhotoWaiting", PhotoFailed = "PhotoFailed", Remove = "Remove";

        public const string Supplier = "Supplier", PickSupplier = "PickSupplier", NoSuppliers = "NoSuppliers",
            ByReceipt = "ByReceipt", NoReceipt = "NoReceipt", ReceiptLabel = "ReceiptLabel", ReturnTo = "ReturnTo", OfReceived = "OfReceived", OverReceived = "OverReceived",
            SubmittedForPost = "SubmittedForPost", SubmittedOffline = "SubmittedOffline", WaitPhotos = "WaitPhotos", NoData = "NoData";
    }

    // Forwarding.
    public static string ToWarehouse(object name) => Table.Format(Keys.ToWarehouse, ("name", name));
    /// <summary>
    /// Each read of these properties calls Table.Get anew, and no text is stored in this class.
    /// </summary>
    public static string PickDestination => Table.Get(Keys.PickDestination);
    public static string NoOtherWarehouses => Table.Get(Keys.NoOtherWarehouses);
    public static string Change => Table.Get(Keys.Change);
    public static string Send => Table.Get(Keys.Send);
    public static string Sent => Table.Get(Keys.Sent);

    // The incoming list (incoming advice).
    public static string IncomingTitle => Table.Get(Keys.IncomingTitle);
    public static string IncomingEmpty => Table.Get(Keys.IncomingEmpty);
    public static string FromWarehouse(object name) => Table.Format(Keys.FromWarehouse, ("name", name));
    /// <summary>
    /// This passes two values under separate names. For example, ItemsQty(3, 12) gives Format n=3
    /// and qty=12, and the order in which they appear is set by the table entry, not by the
    /// parameter order.
    /// </summary>
    public static string ItemsQty(object n, object qty) => Table.Format(Keys.ItemsQty, ("n", n), ("qty", qty));
    public static string StateInTransit => Table.Get(Keys.StateInTransit);
    public static string StateReceiving => Table.Get(Keys.StateReceiving);
    public static string StateReceived => Table.Get(Keys.StateReceived);
    public static string SavedCopy => Table.Get(Keys.SavedCopy);
    public static string Refresh => Table.Get(Keys.Refresh);
    public static string Accept => Table.Get(Keys.Accept);
    public static string Accepted => Table.Get(Keys.Accepted);

    // Plan vs scan.
    public static string PlanFact(object fact, object plan) => Table.Format(Keys.PlanFact, ("fact", fact), ("plan", plan));
    /// <summary>
    /// This is a fixed label, unlike PlanFact above, which needs both counts.
    /// </summary>
    public static string NotInPlan => Table.Get(Keys.NotInPlan);
    public static string BlindHint => Table.Get(Keys.BlindHint);
    public static string DiscrepancyTitle => Table.Get(Keys.DiscrepancyTitle);
    public static string AllMatches => Table.Get(Keys.AllMatches);
    public static string ShortList(object list) => Table.Format(Keys.ShortList, ("list", list));
    public static string SurplusList(object list) => Table.Format(Keys.SurplusList, ("list", list));
    public static string ExtraList(object list) => Table.Format(Keys.ExtraList, ("list", list));
    public static string AcceptAnyway => Table.Get(Keys.AcceptAnyway);

    // Damages.
    public static string Reason => Table.Get(Keys.Reason);
    public static string ReasonSpoilage => Table.Get(Keys.ReasonSpoilage);
    public static string ReasonDefect => Table.Get(Keys.ReasonDefect);
    public static string ReasonExpired => Table.Get(Keys.ReasonExpired);
    public static string ReasonMissort => Table.Get(Keys.ReasonMissort);
    public static string ReasonCustom => Table.Get(Keys.ReasonCustom);
    public static string CustomReason => Table.Get(Keys.CustomReason);

    // The expiry-date card.
    public static string ExpiredTitle => Table.Get(Keys.ExpiredTitle);
    public static string ExpiresToday => Table.Get(Keys.ExpiresToday);
    /// <summary>
    /// Lot and date are passed as object, so how the date is rendered is left to Table.Format and
    /// the value's own conversion, not this class.
    /// </summary>
    public static string BatchUntil(object lot, object date) => Table.Format(Keys.BatchUntil, ("lot", lot), ("date", date));
    public static string WriteOff => Table.Get(Keys.WriteOff);
    public static string PhotoNeeded(object n) => Table.Format(Keys.PhotoNeeded, ("n", n));

    // Per-line damages photo (the damages card).
    public static string PhotoTitle(object name) => Table.Format(Keys.PhotoTitle, ("name", name));
    public static string TakePhoto => Table.Get(Keys.TakePhoto);
    public static string WithoutPhoto => Table.Get(Keys.WithoutPhoto);
    public static string Photo => Table.Get(Keys.Photo);
    public static string PhotoWaiting(object n) => Table.Format(Keys.PhotoWaiting, ("n", n));
    public static string PhotoFailed(object reason) => Table.Format(Keys.PhotoFailed, ("reason", reason));
    public static string Remove => Table.Get(Keys.Remove);

    // Refund on request.
    public static string Supplier => Table.Get(Keys.Supplier);
    public static string PickSupplier => Table.Get(Keys.PickSupplier);
    public static string NoSuppliers => Table.Get(Keys.NoSuppliers);
    public static string ByReceipt => Table.Get(Keys.ByReceipt);
    public static string NoReceipt => Table.Get(Keys.NoReceipt);
    /// <summary>
    /// The number and date go in under those names, and a date value is boxed to object with its
    /// formatting left to Format.
    /// </summary>
    public static string ReceiptLabel(object number, object date) => Table.Format(Keys.ReceiptLabel, ("number", number), ("date", date));
    public static string ReturnTo(object name) => Table.Format(Keys.ReturnTo, ("name", name));
    /// <summary>
    /// This reuses the fact/plan names of PlanFact under a different key. For example,
    /// OfReceived(4, 5) gives fact=4 and plan=5.
    /// </summary>
    public static string OfReceived(object fact, object plan) => Table.Format(Keys.OfReceived, ("fact", fact), ("plan", plan));
    /// <summary>
    /// OverReceived is fixed text and carries no count.
    /// </summary>
    public static string OverReceived => Table.Get(Keys.OverReceived);

    // «Submit for posting».
    public static string SubmittedForPost => Table.Get(Keys.SubmittedForPost);
    /// <summary>
    /// SubmittedForPost and SubmittedOffline are separate fixed texts, and the caller picks one.
    /// </summary>
    public static string SubmittedOffline => Table.Get(Keys.SubmittedOffline);
    public static string WaitPhotos => Table.Get(Keys.WaitPhotos);
    public static string NoData => Table.Get(Keys.NoData);

    /// <summary>Module initializer: registers the table in the common collection on assembly load.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
