/*
 * Maps a printer language to its shared driver instance; any language other than ESC/POS, ZPL or
 * TSPL gets CPCL.
 */
using Garvora.Print.Render;

namespace Garvora.Print.Driver;

public static class LabelDrivers
{
    public static ILabelDriver ForLanguage(PrinterLanguage l) => l switch
    {
        PrinterLanguage.EscPos => EscPosDriver.Instance,
        PrinterLanguage.Zpl => ZplDriver.Instance,
        PrinterLanguage.Tspl => TsplDriver.Instance,
        _ => CpclDriver.Instance,
    };
}
