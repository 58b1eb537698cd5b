namespace Garvora.Scan.Classify;

/// <summary>What a scanned payload was classified as.</summary>
public enum ScanKind
{
    /// <summary>
    /// The numeric values are set explicitly; renumbering changes what any stored or shared integer
    /// means.
    /// </summary>
    Ean = 0,
    Weight = 1,
    Gs1 = 2,
    Marking = 3,
    Sscc = 4,
    Excise = 5,
    Cell = 6,
    Session = 7,
    Task = 8,
    Place = 9,
    Invalid = 10,
    Unknown = 11,
    /// <summary>Labels the screens name but the classifier never reports.</summary>
    IncomingDoc = 12,
    About = 13,
    Card = 14,

    // The names the TSD screens use for the kinds above.
    Gtin13 = Ean,
    Gtin14 = Ean,
    Plu = Weight,
    Km = Marking,
    Marked = Marking,
    Box = Sscc,
    Carton = Sscc,
    PackContainer = Sscc,
    DataMatrix = Sscc,
    CargoPlace = Place,
    ShippingPlace = Place,
    PickList = Place,
    BarcodeProduct = Cell,
    SessionAuto = Session,
    ArupSession = Session,
    ArupTaskList = Task,
    Malformed = Invalid,
}

/// <summary>The lane a scan arrived through.</summary>
public enum ScanSource
{
    /// <summary>
    /// Camera events are stamped with this value by the camera pipeline.
    /// </summary>
    Camera = 0,
    Broadcast = 1,
    Hid = 2,
    Manual = 3,
    /// <summary>The TSD screens' name for <see cref="Camera"/>.</summary>
    CameraA4 = Camera,
}

/// <summary>The engine's symbology axis.</summary>
public enum ScanSymbology
{
    Ean13 = 0,
    Ean8 = 1,
    UpcA = 2,
    UpcE = 3,
    Itf = 4,
    Code128 = 5,
    Code39 = 6,
    Code93 = 7,
    Codabar = 8,
    Gs1_128 = 9,
    DataMatrix = 10,
    Gs1DataMatrix = 11,
    Qr = 12,
    Gs1Qr = 13,
    Pdf417 = 14,
    Aztec = 15,
    Gs1DataBar = 16,
    /// <summary>
    /// Mapped from any ZXing format not listed in the symbology switch.
    /// </summary>
    Unknown = 17,
}

/// <summary>What the variable part of a weight barcode carries.</summary>
public enum WeightBarcodeMode
{
    Weight = 0,
    Price = 1,
}
