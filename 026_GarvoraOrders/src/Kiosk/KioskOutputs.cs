/*
 * Turns a kiosk settings object into flat output switches. Each section of outputs is read
 * separately, and when the guestReceipt or fiscal section is absent, its enabled flag falls back
 * to a top-level legacy field, even if outputs exists.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

// 16.3 kiosc — setările per output. Dacă lipsește obiectul `outputs`, bonul și
// fiscalul se iau din câmpurile legacy terminalPrintReceipt/terminalFiscal.

namespace Garvora.Orders.Kiosk;

public sealed record KioskOutputs
{
    public bool OrderNumberPaper { get; init; }
    public bool OrderNumberRequired { get; init; }
    public bool GuestReceiptEnabled { get; init; }
    public bool GuestReceiptRequired { get; init; }
    public string KitchenMode { get; init; } = "location-route"; // location-route|none
    public bool FiscalEnabled { get; init; }
    public bool FiscalRequired { get; init; }
    public bool Legacy { get; init; } = true;

    /// <summary>
    /// Only a JSON true counts; the string "true", a missing key or a null object all read as
    /// false.
    /// </summary>
    static bool Flag(JsonObject o, string k) { return KioskJson.StrictBool(KioskJson.Get(o, k)) == true; }

    public static KioskOutputs Of(JsonObject kiosk)
    {
        JsonObject outs = KioskJson.Get(kiosk, "outputs") as JsonObject;
        JsonObject on = KioskJson.Get(outs, "orderNumber") as JsonObject;
        JsonObject gr = KioskJson.Get(outs, "guestReceipt") as JsonObject;
        JsonObject ki = KioskJson.Get(outs, "kitchen") as JsonObject;
        JsonObject fi = KioskJson.Get(outs, "fiscal") as JsonObject;
        bool onP = Flag(on, "paper");
        bool grE = gr != null ? Flag(gr, "enabled") : Flag(kiosk, "terminalPrintReceipt");
        bool fiE = fi != null ? Flag(fi, "enabled") : Flag(kiosk, "terminalFiscal");
        // This is raw, untrimmed text: only exactly "none" turns kitchen routing off, and anything
        // else, including a missing mode, gives location-route.
        string km = KioskJson.RawString(KioskJson.Get(ki, "mode"));
        // Each required flag holds only when its output is on, so required without enabled or
        // paper reads as false. Legacy is true only when outputs is missing.
        return new KioskOutputs
        {
            OrderNumberPaper = onP,
            OrderNumberRequired = onP && Flag(on, "required"),
            GuestReceiptEnabled = grE,
            GuestReceiptRequired = grE && Flag(gr, "required"),
            KitchenMode = km == "none" ? "none" : "location-route",
            FiscalEnabled = fiE,
            FiscalRequired = fiE && Flag(fi, "required"),
            Legacy = outs == null,
        };
    }
}
