/*
 * Exposes the batch-tracking texts as typed C# members over one GarvoraStringTable and registers
 * that table with GarvoraStrings from a module initializer. Each key name appears three times: as
 * a literal in AllKeys, as a constant in Keys, and as the member that reads it. Texts without
 * values come from Table.Get, and texts with values come from Table.Format with named pairs.
 * Nothing in the code ties the three places together, so a new text needs an AllKeys entry, a Keys
 * constant and an accessor, all spelled the same.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings
{
    /// <summary>
    /// Партионный учёт.
    /// </summary>
    public static class BatchesStrings
    {
        /// <summary>
        /// Built by the static field initializer, which runs before RegisterTable reads the field,
        /// so GarvoraStrings receives a constructed table. CellsStrings follows the same pattern
        /// with its own dotted name and "tsdCells" in place of "tsdBatches".
        /// </summary>
        public static readonly GarvoraStringTable Table = new GarvoraStringTable(
            typeof(BatchesStrings).Assembly,
            "Garvora.Tsd.Strings.BatchesStrings",
            "tsdBatches");

        /// <summary>
        /// Holds the same names as the Keys constants, in the same order, as an array that code can
        /// enumerate. It is written out by hand rather than built from Keys, so the two must be
        /// kept in step.
        /// </summary>
        public static readonly string[] AllKeys = new[]
        {
            "Title", "HomeTitle", "HomeCounts", "FilterAll", "FilterExpired",
            "FilterToday", "FilterSoon", "Empty", "LotLine", "NoLotNumber",
            "Expired", "ExpiredAgo", "Today", "DaysLeft", "OnHold",
            "SelectExpired", "WriteOffSelected", "WriteOffUnavailable",
            "OfflineCopy", "ScanFilter", "ShowAll", "HandedOff",
            "FefoNext", "WriteoffNext", "FefoEarlier", "FefoStrict",
            "ExpiredShip", "ExpiredShipStrict",
        };

        /// <summary>
        /// Constants let callers pass a key to Table directly, and a misspelt constant name fails
        /// to compile.
        /// </summary>
        public static class Keys
        {
            public const string Title = "Title";
            public const string HomeTitle = "HomeTitle";
            public const string HomeCounts = "HomeCounts";
            public const string FilterAll = "FilterAll";
            public const string FilterExpired = "FilterExpired";
            public const string FilterToday = "FilterToday";
            public const string FilterSoon = "FilterSoon";
            public const string Empty = "Empty";
            public const string LotLine = "LotLine";
            public const string NoLotNumber = "NoLotNumber";
            public const string Expired = "Expired";
            public const string ExpiredAgo = "ExpiredAgo";
            public const string Today = "Today";
            public const string DaysLeft = "DaysLeft";
            public const string OnHold = "OnHold";
            public const string SelectExpired = "SelectExpired";
            public const string WriteOffSelected = "WriteOffSelected";
            public const string WriteOffUnavailable = "WriteOffUnavailable";
            public const string OfflineCopy = "OfflineCopy";
            public const string ScanFilter = "ScanFilter";
            public const string ShowAll = "ShowAll";
            public const string HandedOff = "HandedOff";
            public const string FefoNext = "FefoNext";
            public const string WriteoffNext = "WriteoffNext";
            public const string FefoEarlier = "FefoEarlier";
            public const string FefoStrict = "FefoStrict";
            public const string ExpiredShip = "ExpiredShip";
            public const string ExpiredShipStrict = "ExpiredShipStrict";
        }

        /// <summary>
        /// Expression-bodied, so each read calls Table.Get again and this class caches nothing.
        /// </summary>
        public static string Title => Table.Get(Keys.Title);
        public static string HomeTitle => Table.Get(Keys.HomeTitle);
        /// <summary>
        /// Each value is paired with the name under which Format receives it, and those names are
        /// the only link to the stored text, so swapping two tuple names swaps the numbers shown.
        /// For example, HomeCounts(3, 1, 5) hands Format expired=3, today=1, soon=5.
        /// </summary>
        public static string HomeCounts(object expired, object today, object soon)
            => Table.Format(Keys.HomeCounts, ("expired", expired), ("today", today), ("soon", soon));
        public static string FilterAll(object n)
            => Table.Format(Keys.FilterAll, ("n", n));
        public static string FilterExpired(object n)
            => Table.Format(Keys.FilterExpired, ("n", n));
        public static string FilterToday(object n)
            => Table.Format(Keys.FilterToday, ("n", n));
        public static string FilterSoon(object n)
            => Table.Format(Keys.FilterSoon, ("n", n));
        public static string Empty => Table.Get(Keys.Empty);
        /// <summary>
        /// Parameters are object, so the lot and date arrive exactly as the caller gives them, and
        /// turning them into text is left to Table.Format.
        /// </summary>
        public static string LotLine(object lot, object date)
            => Table.Format(Keys.LotLine, ("lot", lot), ("date", date));
        public static string NoLotNumber => Table.Get(Keys.NoLotNumber);
        public static string Expired => Table.Get(Keys.Expired);
        /// <summary>
        /// ExpiredAgo, DaysLeft, WriteOffSelected and HandedOff each pass one value under the name
        /// n, the same name the filter counters use.
        /// </summary>
        public static string ExpiredAgo(object n)
            => Table.Format(Keys.ExpiredAgo, ("n", n));
        public static string Today => Table.Get(Keys.Today);
        public static string DaysLeft(object n)
            => Table.Format(Keys.DaysLeft, ("n", n));
        public static string OnHold => Table.Get(Keys.OnHold);
        public static string SelectExpired => Table.Get(Keys.SelectExpired);
        public static string WriteOffSelected(object n)
            => Table.Format(Keys.WriteOffSelected, ("n", n));
        public static string WriteOffUnavailable => Table.Get(Keys.WriteOffUnavailable);
        public static string OfflineCopy => Table.Get(Keys.OfflineCopy);
        public static string ScanFilter(object name)
            => Table.Format(Keys.ScanFilter, ("name", name));
        public static string ShowAll => Table.Get(Keys.ShowAll);
        public static string HandedOff(object n)
            => Table.Format(Keys.HandedOff, ("n", n));
        /// <summary>
        /// FefoNext, WriteoffNext, FefoEarlier and FefoStrict use the same lot and date names as
        /// LotLine, so one pair of values can feed any of these texts.
        /// </summary>
        public static string FefoNext(object lot, object date)
            => Table.Format(Keys.FefoNext, ("lot", lot), ("date", date));
        public static string WriteoffNext(object lot, object date)
            => Table.Format(Keys.WriteoffNext, ("lot", lot), ("date", date));
        public static string FefoEarlier(object lot, object date)
            => Table.Format(Keys.FefoEarlier, ("lot", lot), ("date", date));
        public static string FefoStrict(object lot, object date)
            => Table.Format(Keys.FefoStrict, ("lot", lot), ("date", date));
        public static string ExpiredShip => Table.Get(Keys.ExpiredShip);
        public static string ExpiredShipStrict => Table.Get(Keys.ExpiredShipStrict);

        /// <summary>
        /// Runs when the module loads, before any code in it. This puts the table in GarvoraStrings
        /// without an explicit call at startup.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterTable() => GarvoraStrings.Register(Table);
    }
}
