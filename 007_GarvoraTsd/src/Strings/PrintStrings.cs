/*
 * Holds the localized text for the TSD print screen: a table tied to this assembly, the name
 * "Garvora.Tsd.Strings.PrintStrings" and the tag "tsdPrint", plus a key list, a nested class of
 * key constants, and accessors for the keys. The module initializer hands the table to
 * GarvoraStrings at load time, so lookups made elsewhere by key can reach it. Plain texts are
 * read-only properties that call Table.Get on each read. Texts with a variable part are methods
 * that call Table.Format with one named argument. To add or rename a key, change its AllKeys
 * entry, its Keys constant and its accessor's literal, since none of them is derived from another.
 */
using Garvora.UI.Localization;

namespace Garvora.Tsd.Strings;

// Clés de l'UI d'impression TSD. `AllKeys` liste toutes les clés de la table.
// Propriétés statiques = call-sites XAML `{x:Static strings:PrintStrings.X}` + code-behind.
public static class PrintStrings
{
    /// <summary>
    /// The second argument matches the full name of this class, namespace included, but it is a
    /// plain string. If the class or namespace is renamed, the string stays as it is. Static fields
    /// initialize in textual order, so Table exists before AllKeys. When RegisterTable reads Table,
    /// this initializer runs before Register is called.
    /// </summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(PrintStrings).Assembly,
        "Garvora.Tsd.Strings.PrintStrings",
        "tsdPrint");

    /// <summary>
    /// Readonly only stops the field from pointing at another array; code holding the array can
    /// still overwrite its entries. Keys are grouped by screen area, not sorted. Nothing here
    /// compares the list with Keys or with the accessors, so a key that is missing from one of them
    /// is not caught at compile time.
    /// </summary>
    public static readonly string[] AllKeys = new[]
    {
        "Title","Destination","DestPhone","DestPc","DestDisabled","DestDefault",
        "Printer","NoPrinter","FindPrinter","RemovePrinter","Language","Resolution",
        "PaperWidth","NativeCodes","NativeCodesHint","Gap","Bonded","NoBonded",
        "ScanBluetooth","Scanning","Found","PairHint","BtPermission","BtAllow","BtOff",
        "Network","Host","Port","Add","ScanNetwork","NoNetworkFound",
        "Bridge","BridgeHost","Pin","PairBridge","Unpair","BridgePaired","Fingerprint",
        "PairInvalidPin","PairRateLimited","PairFailed",
        "PcLanguage","Label","TemplatePrice","TemplateWarehouse","TemplateShelf","Size",
        "Preview","ScanProduct","Product","ProductUnknown","Copies","Print",
        "TestPrint","SampleName","Sent","Queue","QueueEmpty","StatusQueued","StatusSending",
        "StatusDone","StatusPcQueued","StatusFailed","StatusUncertain","RetryIn","PrintAgain","Dismiss",
        "UncertainHint",
        "ReasonNoPrinter","ReasonNotPaired","ReasonPcNoPrinter","ReasonPermission",
        "SelectPrinterFirst","ConnectPcFirst","Camera","CameraDenied","TransportUnsupported"
    };

    // Noms typés des clés — call-sites sûrs et refactorisables.
    public static class Keys
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into each calling assembly
        /// at build time, and changing one means rebuilding those callers. Being nested lets
        /// PrintStrings.Keys.Title (the key "Title") and PrintStrings.Title (the translated text)
        /// share a name without clashing.
        /// </summary>
        public const string Title = "Title";
        public const string Destination = "Destination";
        public const string DestPhone = "DestPhone";
        public const string DestPc = "DestPc";
        public const string DestDisabled = "DestDisabled";
        public const string DestDefault = "DestDefault";
        public const string Printer = "Printer";
        public const string NoPrinter = "NoPrinter";
        public const string FindPrinter = "FindPrinter";
        public const string RemovePrinter = "RemovePrinter";
        public const string Language = "Language";
        public const string Resolution = "Resolution";
        public const string PaperWidth = "PaperWidth";
        public const string NativeCodes = "NativeCodes";
        public const string NativeCodesHint = "NativeCodesHint";
        public const string Gap = "Gap";
        public const string Bonded = "Bonded";
        public const string NoBonded = "NoBonded";
        public const string ScanBluetooth = "ScanBluetooth";
        public const string Scanning = "Scanning";
        public const string Found = "Found";
        public const string PairHint = "PairHint";
        public const string BtPermission = "BtPermission";
        public const string BtAllow = "BtAllow";
        public const string BtOff = "BtOff";
        public const string Network = "Network";
        public const string Host = "Host";
        public const string Port = "Port";
        public const string Add = "Add";
        public const string ScanNetwork = "ScanNetwork";
        public const string NoNetworkFound = "NoNetworkFound";
        public const string Bridge = "Bridge";
        public const string BridgeHost = "BridgeHost";
        public const string Pin = "Pin";
        public const string PairBridge = "PairBridge";
        public const string Unpair = "Unpair";
        public const string BridgePaired = "BridgePaired";
        public const string Fingerprint = "Fingerprint";
        public const string PairInvalidPin = "PairInvalidPin";
        public const string PairRateLimited = "PairRateLimited";
        public const string PairFailed = "PairFailed";
        public const string PcLanguage = "PcLanguage";
        public const string Label = "Label";
        public const string TemplatePrice = "TemplatePrice";
        public const string TemplateWarehouse = "TemplateWarehouse";
        public const string TemplateShelf = "TemplateShelf";
        public const string Size = "Size";
        public const string Preview = "Preview";
        public const string ScanProduct = "ScanProduct";
        public const string Product = "Product";
        public const string ProductUnknown = "ProductUnknown";
        public const string Copies = "Copies";
        public const string Print = "Print";
        public const string TestPrint = "TestPrint";
        public const string SampleName = "SampleName";
        public const string Sent = "Sent";
        public const string Queue = "Queue";
        public const string QueueEmpty = "QueueEmpty";
        public const string StatusQueued = "StatusQueued";
        public const string StatusSending = "StatusSending";
        public const string StatusDone = "StatusDone";
        public const string StatusPcQueued = "StatusPcQueued";
        public const string StatusFailed = "StatusFailed";
        public const string StatusUncertain = "StatusUncertain";
        public const string RetryIn = "RetryIn";
        public const string PrintAgain = "PrintAgain";
        public const string Dismiss = "Dismiss";
        public const string UncertainHint = "UncertainHint";
        public const string ReasonNoPrinter = "ReasonNoPrinter";
        public const string ReasonNotPaired = "ReasonNotPaired";
        public const string ReasonPcNoPrinter = "ReasonPcNoPrinter";
        public const string ReasonPermission = "ReasonPermission";
        public const string SelectPrinterFirst = "SelectPrinterFirst";
        public const string ConnectPcFirst = "ConnectPcFirst";
        public const string Camera = "Camera";
        public const string CameraDenied = "CameraDenied";
        public const string TransportUnsupported = "TransportUnsupported";
    }

    /// <summary>
    /// Runs once when this assembly's module loads, before any code in it runs, so the table is
    /// registered even if no member of PrintStrings has been touched yet. Without it, lookups that
    /// go through GarvoraStrings rather than through Table would not find the "tsdPrint" entries
    /// until something forced this class's static initializer.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Each read calls Table.Get afresh, so nothing is cached here and the text is whatever the
    /// table returns at that moment. The key is typed as a literal rather than taken from Keys, so
    /// it has to be kept in step with the Keys entry by hand.
    /// </summary>
    public static string TemplatePrice => Table.Get("TemplatePrice");
    public static string TemplateWarehouse => Table.Get("TemplateWarehouse");
    public static string TemplateShelf => Table.Get("TemplateShelf");
    public static string Size => Table.Get("Size");
    public static string Preview => Table.Get("Preview");
    public static string ScanProduct => Table.Get("ScanProduct");
    /// <summary>
    /// ProductUnknown(42) hands Table.Format the pair ("code", 42). The first element names the
    /// placeholder, so it must match the name used in the translated text. Taking object lets
    /// callers pass numbers or strings without converting them first. {x:Static} reaches only
    /// fields, properties and constants, so this method and the other formatted ones are called
    /// from code-behind.
    /// </summary>
    public static string ProductUnknown(object code) => Table.Format("ProductUnknown", ("code", code));
    public static string Copies => Table.Get("Copies");
    public static string Print => Table.Get("Print");
    public static string TestPrint => Table.Get("TestPrint");
    public static string SampleName => Table.Get("SampleName");
    public static string Sent => Table.Get("Sent");
    public static string Queue => Table.Get("Queue");
    public static string QueueEmpty => Table.Get("QueueEmpty");
    public static string StatusQueued => Table.Get("StatusQueued");
    public static string StatusSending => Table.Get("StatusSending");
    public static string StatusDone => Table.Get("StatusDone");
    public static string StatusPcQueued => Table.Get("StatusPcQueued");
    public static string StatusFailed => Table.Get("StatusFailed");
    public static string StatusUncertain => Table.Get("StatusUncertain");
    public static string PrintAgain => Table.Get("PrintAgain");
    public static string Dismiss => Table.Get("Dismiss");
    public static string UncertainHint => Table.Get("UncertainHint");
    public static string ReasonNoPrinter => Table.Get("ReasonNoPrinter");
    public static string ReasonNotPaired => Table.Get("ReasonNotPaired");
    public static string ReasonPcNoPrinter => Table.Get("ReasonPcNoPrinter");
    public static string ReasonPermission => Table.Get("ReasonPermission");
    public static string SelectPrinterFirst => Table.Get("SelectPrinterFirst");
    public static string ConnectPcFirst => Table.Get("ConnectPcFirst");
    public static string Camera => Table.Get("Camera");
    public static string CameraDenied => Table.Get("CameraDenied");
    public static string TransportUnsupported => Table.Get("TransportUnsupported");
    /// <summary>
    /// The destination and printer-setup texts start here. Their place in the class has no effect
    /// on lookup, which goes by the literal key alone.
    /// </summary>
    public static string Title => Table.Get("Title");
    public static string Destination => Table.Get("Destination");
    public static string DestPhone => Table.Get("DestPhone");
    public static string DestPc => Table.Get("DestPc");
    public static string DestDisabled => Table.Get("DestDisabled");
    public static string Printer => Table.Get("Printer");
    public static string NoPrinter => Table.Get("NoPrinter");
    public static string FindPrinter => Table.Get("FindPrinter");
    public static string RemovePrinter => Table.Get("RemovePrinter");
    public static string Language => Table.Get("Language");
    public static string Resolution => Table.Get("Resolution");
    public static string PaperWidth => Table.Get("PaperWidth");
    public static string NativeCodes => Table.Get("NativeCodes");
    public static string NativeCodesHint => Table.Get("NativeCodesHint");
    public static string Gap => Table.Get("Gap");
    public static string Bonded => Table.Get("Bonded");
    public static string NoBonded => Table.Get("NoBonded");
    public static string ScanBluetooth => Table.Get("ScanBluetooth");
    public static string Scanning => Table.Get("Scanning");
    public static string Found => Table.Get("Found");
    public static string PairHint => Table.Get("PairHint");
    public static string BtPermission => Table.Get("BtPermission");
    public static string BtAllow => Table.Get("BtAllow");
    public static string BtOff => Table.Get("BtOff");
    public static string Network => Table.Get("Network");
    public static string Host => Table.Get("Host");
    public static string Port => Table.Get("Port");
    public static string Add => Table.Get("Add");
    public static string ScanNetwork => Table.Get("ScanNetwork");
    public static string NoNetworkFound => Table.Get("NoNetworkFound");

    // Bridge PC ↔ téléphone : destination + pairage.
    public static string Bridge => Table.Get("Bridge");
    /// <summary>
    /// Bridge sits just above this line. BridgePaired and Fingerprint, which take a value, are with
    /// the formatted methods at the end.
    /// </summary>
    public static string BridgeHost => Table.Get("BridgeHost");
    public static string Pin => Table.Get("Pin");
    public static string PairBridge => Table.Get("PairBridge");
    public static string Unpair => Table.Get("Unpair");
    public static string PairInvalidPin => Table.Get("PairInvalidPin");
    public static string PairRateLimited => Table.Get("PairRateLimited");
    public static string PcLanguage => Table.Get("PcLanguage");

    public static string Label => Table.Get("Label");

    // Textes formatés avec paramètres nommés.
    public static string DestDefault(object target) => Table.Format("DestDefault", ("target", target));
    /// <summary>
    /// Product("Milk") passes ("name", "Milk"). The key is also called Product, so the key constant
    /// is Keys.Product and the formatted text comes from this method.
    /// </summary>
    public static string Product(object name) => Table.Format("Product", ("name", name));
    /// <summary>
    /// The placeholder is named s, so RetryIn(5) passes ("s", 5). The name is short, but it must
    /// match the translated text exactly.
    /// </summary>
    public static string RetryIn(object s) => Table.Format("RetryIn", ("s", s));
    /// <summary>
    /// The host value fills the host placeholder: BridgePaired("pc1") passes ("host", "pc1").
    /// </summary>
    public static string BridgePaired(object host) => Table.Format("BridgePaired", ("host", host));

    /// <summary>
    /// The value goes to Table.Format unchanged under the name fp. Any shortening or grouping for
    /// display has to happen before this call.
    /// </summary>
    public static string Fingerprint(object fp) => Table.Format("Fingerprint", ("fp", fp));
    /// <summary>
    /// PairInvalidPin and PairRateLimited are plain properties. Only this general pairing-failure
    /// text takes a parameter, reason, which is passed through as given.
    /// </summary>
    public static string PairFailed(object reason) => Table.Format("PairFailed", ("reason", reason));
}
