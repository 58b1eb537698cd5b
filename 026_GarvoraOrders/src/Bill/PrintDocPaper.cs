/*
 * Maps paper width in millimetres to characters per line, preferring an explicit count.
 */
namespace Garvora.Orders.Bill;

public static partial class PrintDocPaper
{
    public static int? PaperChars(int? widthMm, int? chars) => chars is > 0 ? chars : widthMm switch { 58 => 32, 80 => 42, _ => null };
}
