using Garvora.Print;
using Garvora.Print.Label;
using Garvora.Print.Queue;

namespace Garvora.Tsd.Marking;

/// <summary>
/// Relabelling through the terminal's print queue: the marking code as a QR label with its registry
/// identity, on the selected printer or the PC queue, as the warehouse's print settings choose (the
/// same choice as <see cref="Pricing.RuntimePricingPrinter"/>). Null when the label was queued, else
/// the print layer's reason.
/// </summary>
public sealed class RuntimeMarkingLabelPrinter(PrintRuntime rt, Func<TsdSettings?> settings) : IMarkingLabelPrinter
{
    public async Task<string> PrintKmAsync(string code)
    {
        var setup = rt.Setup.State;
        var s = settings();
        PrintTarget? target = PrintDestinationWire.Effective(setup.Destination, s?.String("print.target", "pc-queue"),
                s?.Bool("print.allowDevicePrint", true) ?? true) != PrintDestination.Device ? PrintTarget.Pc.Instance
            : setup.Selected is { } p ? new PrintTarget.Device(p.Id) : null;
        if (target is null) return PrintRuntime.ReasonNoPrinter;
        var fields = new LabelFields { Name = true, Barcode = false, BarcodeText = false, Unit = false, Qr = true };
        var job = await rt.PrintAsync(code, new LabelData(MarkingRules.Identity(code), QrValue: code),
            new LabelSettings(LabelTemplate.Warehouse, setup.WidthMm, setup.HeightMm, fields, Symbology.Auto, setup.FontScale),
            copies: 1, target: target).ConfigureAwait(false);
        return job is null ? PrintRuntime.ReasonNoPrinter : null!;
    }
}
