using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Kiosk;

namespace Garvora.Pos.Kiosk;

/// <summary>Where a kiosk paper goes: the receipt-printer role, one device (bound explicitly or
/// found alone), or nowhere, refused with a code (and the bound id when one was missing).</summary>
public abstract record KioskPrinterTarget
{
    private KioskPrinterTarget() { }

    public sealed record Role : KioskPrinterTarget
    {
        public static readonly Role Instance = new();
    }

    public sealed record Device(string DeviceId, bool Explicit) : KioskPrinterTarget;

    public sealed record Refused(string Code, string? DeviceId = null) : KioskPrinterTarget;
}

/// <summary>The print request one kiosk paper is sent with: its op id, the document, and the
/// device it is bound to or else the role that routes it.</summary>
public sealed record KioskPrintRequest(string OpId, PrintDocument? Document, string? DeviceId = null, string? Role = null)
{
    /// <summary>The body of the local print service's <c>POST /print</c>.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["opId"] = OpId, ["document"] = Document?.ToJson() };
        if (DeviceId is not null) o["deviceId"] = DeviceId;
        else if (Role is not null) o["role"] = Role;
        return o;
    }
}

/// <summary>One paper of a kiosk order to print: its kind, OpId, request, the device it goes to
/// (null when routed by role), whether that device was bound explicitly, and whether it is a copy.</summary>
public sealed record KioskPrintJob(KioskOutputKind Kind, string OpId, KioskPrintRequest Request,
    string? DeviceId, bool ExplicitDevice, bool Reprint);

/// <summary>The plan for one kiosk order: its label, the jobs to send, the result of every
/// output before anything is sent, and the outputs the shop requires.</summary>
public sealed record KioskPrintPlan(string OrderId, KioskOrderLabel Label, IReadOnlyList<KioskPrintJob> Jobs,
    IReadOnlyList<KioskPrintResult> Results, IReadOnlySet<KioskOutputKind> Required)
{
    /// <summary>The plan's own result for one output kind.</summary>
    public KioskPrintResult Result(KioskOutputKind kind) => Results.First(r => r.Kind == kind);
}
