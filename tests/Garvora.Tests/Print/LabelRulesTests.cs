/*
 * Checks the label pipeline end to end: layout specs parsed with fallbacks, barcode symbology
 * choice, rendering onto a label size, printer-language drivers encoding the rendered image, and
 * print setup round-tripping through JSON. A single shared renderer over the bundled spec and a
 * grid rasterizer serves every render test. Each test feeds one stage's output into the next, as a
 * spec and settings are rendered and the resulting image is encoded by a driver.
 */
using System.Text;
using Garvora.Print;
using Garvora.Print.Bridge;
using Garvora.Print.Driver;
using Garvora.Print.Label;
using Garvora.Print.Render;
using Garvora.Print.Spec;
using Garvora.Print.Transport;

namespace Garvora.Tests.Print;

public class LabelRulesTests
{
    private static readonly LabelRenderer Renderer = new(LabelLayoutSpec.Bundled(), new GridTextRasterizer());

    [Fact]
    public void AnEmptySpecFallsBackToTheDefaultStack()
    {
        // The string "true" for price still reads as true, and the empty name block leaves the
        // default stack order and name font in place.
        var spec = LabelLayoutSpec.Parse("""{"blocks":{"name":[]},"templates":{"price":{"price":"true","unit":false}}}""");

        Assert.Equal(["name", "meta", "price", "barcode", "qr", "foot"], spec.Order);
        Assert.Equal(3.2, spec.Name.FontMm);
        Assert.True(spec.Fields(LabelTemplate.Price).Price);
        Assert.False(spec.Fields(LabelTemplate.Price).Unit);
        Assert.Equal(new LabelFields(), spec.Fields(LabelTemplate.Shelf));
        Assert.NotNull(LabelLayoutSpec.Bundled().Preset("58x40"));
    }

    [Fact]
    public void BarcodesPickTheirSymbologyAndFallBackToCode128()
    {
        Assert.Equal(Symbology.Ean13, Barcodes.Linear("4006381333931")!.Symbology);
        Assert.Equal(Symbology.Upca, Barcodes.Linear("036000291452")!.Symbology);
        // This value differs from the valid EAN-13 above only in its last digit, so the check
        // fails and Code128 is used instead.
        Assert.Equal(Symbology.Code128, Barcodes.Linear("4006381333932")!.Symbology); // bad check digit
        Assert.Equal(Symbology.Code128, Barcodes.Linear("ABC-1", Symbology.Ean8)!.Symbology);
        Assert.Null(Barcodes.Linear(""));
        var qr = Barcodes.Qr("https://example.org/p/1")!;
        // Under the QR standard, corner modules (0,0) and (6,6) are dark parts of the finder
        // pattern and (7,7) is the light separator just outside it.
        Assert.True(qr[0, 0] && qr[6, 6] && !qr[7, 7]); // finder pattern corner
    }

    [Fact]
    public void ACodeTooWideForTheLabelShowsOnlyItsText()
    {
        var settings = new LabelSettings(LabelTemplate.Shelf, 12, 20);
        var img = Renderer.Render(new LabelData("X", BarcodeValue: "LONG-CODE-0123456789-ABCDEFGHIJ"), settings);

        // A 12 mm wide label cannot fit this long code as bars, so no code is placed and only the
        // text remains.
        Assert.Empty(img.Codes);
        Assert.Throws<ArgumentException>(() => new LabelSettings(widthMm: 5));
        Assert.Throws<ArgumentException>(() => new LabelSettings(heightMm: double.NaN));
    }

    [Fact]
    public void DriversWrapTheBitmapAndLeaveNativeCodesToThePrinter()
    {
        var settings = new LabelSettings(LabelTemplate.Shelf, 40, 30);
        var data = new LabelData("Tea", BarcodeValue: "4006381333931");
        var drawn = Renderer.Render(data, settings);
        // With native codes the barcode is left out of the bitmap and sent as a printer command,
        // which is why native has fewer inked dots than drawn.
        var native = Renderer.Render(data, settings, nativeCodes: true);
        var opts = new PrinterOptions { Density = 20 };

        var tspl = Encoding.ASCII.GetString(LabelDrivers.ForLanguage(PrinterLanguage.Tspl).Encode(native, 3, opts));
        Assert.StartsWith("SIZE 40 mm,30 mm\r\nGAP 2 mm,0 mm\r\n", tspl);
        // The requested density of 20 is written as 15.
        Assert.Contains("DENSITY 15\r\n", tspl);
        Assert.Contains("BARCODE ", tspl);
        // The copy count of 3 passed to Encode ends up in the closing PRINT line.
        Assert.EndsWith("PRINT 1,3\r\n", tspl);
        Assert.DoesNotContain("BARCODE ", Encoding.ASCII.GetString(LabelDrivers.ForLanguage(PrinterLanguage.Tspl).Encode(drawn, 1, opts)));
        Assert.True(native.Bitmap.InkCount() < drawn.Bitmap.InkCount());

        var zpl = Encoding.ASCII.GetString(LabelDrivers.ForLanguage(PrinterLanguage.Zpl).Encode(drawn, 0, opts));
        var bytes = drawn.Bitmap.RowBytes * drawn.Bitmap.Height;
        // The ^GFA total and field byte counts both equal RowBytes times Height.
        Assert.Contains($"^GFA,{bytes},{bytes},{drawn.Bitmap.RowBytes},", zpl);
        // Encoding with 0 copies still produces a quantity of 1.
        Assert.EndsWith("^PQ1\r\n^XZ\r\n", zpl);
        Assert.Equal(PrinterLanguage.Cpcl, LabelDrivers.ForLanguage(PrinterLanguage.Cpcl).Language);
    }

    [Fact]
    public void TsplSendsANonAsciiQrValueWhole()
    {
        var settings = new LabelSettings(fields: new LabelFields { Qr = true });
        var native = Renderer.Render(new LabelData("Tea", QrValue: "Café"), settings, nativeCodes: true);

        var tspl = LabelDrivers.ForLanguage(PrinterLanguage.Tspl).Encode(native, 1, new PrinterOptions());
        Assert.Contains("A,0,\"Café\"\r\n", Encoding.UTF8.GetString(tspl));
    }

    [Fact]
    public void DriversPackAnInkDotAsTheirPrinterPrintsIt()
    {
        var bitmap = new MonoBitmap(8, 1);
        bitmap[0, 0] = true;
        var image = new LabelImage(bitmap, [], true, 203, 1, 1);

        // TSPL prints a clear bit, so the one dot is the byte's only clear bit.
        var tspl = LabelDrivers.ForLanguage(PrinterLanguage.Tspl).Encode(image, 1, new PrinterOptions());
        // The single dot at x=0 is the most significant bit, so TSPL's clear-to-print byte is 0x7F
        // (only that bit clear).
        Assert.Equal(0x7F, tspl[Encoding.ASCII.GetString(tspl).IndexOf("BITMAP 0,0,1,1,0,") + "BITMAP 0,0,1,1,0,".Length]);
        // ZPL prints a set bit, so the one dot is the byte's only set bit.
        Assert.Contains("^GFA,1,1,1,80^FS", Encoding.ASCII.GetString(LabelDrivers.ForLanguage(PrinterLanguage.Zpl).Encode(image, 1, new PrinterOptions())));
    }

    [Fact]
    public void SetupSurvivesItsJsonAndToleratesBadInput()
    {
        var setup = new PrintSetup
        {
            Printers = [new PrinterProfile("p1", "Shelf", TransportKind.Tcp, "10.0.0.5", new PrinterOptions { Language = PrinterLanguage.Zpl, Dpi = 300 })],
            Destination = PrintDestination.Device,
            Bridge = new BridgeLink("10.0.0.9", 9101, "tok", "ABCD"),
            WidthMm = 40,
        };

        Assert.Equal(setup, PrintSetup.Parse(setup.ToJson().ToJsonString()));
        Assert.Equal(9100, setup.Printers[0].TcpPort);
        // JSON that is not an object parses to the default setup instead of throwing.
        Assert.Equal(new PrintSetup(), PrintSetup.Parse("[1,2]"));
        var odd = PrintSetup.Parse("""{"bridge":{"host":"10.0.0.9"},"widthMm":500,"pcDpi":250,"printers":[{"id":"x"}]}""");
        // A bridge with only a host is dropped, width 500 becomes 210, dpi 250 becomes 203, and a
        // printer with only an id is discarded.
        Assert.Equal((null, 210.0, 203, 0), (odd.Bridge, odd.WidthMm, odd.PcDpi, odd.Printers.Count));
        // A device destination is replaced by the PC queue when device printing is not allowed; a
        // null destination takes the "device" wire value.
        Assert.Equal(PrintDestination.PcQueue, PrintDestinationWire.Effective(PrintDestination.Device, "device", allowDevicePrint: false));
        Assert.Equal(PrintDestination.Device, PrintDestinationWire.Effective(null, "device", allowDevicePrint: true));
    }
}
