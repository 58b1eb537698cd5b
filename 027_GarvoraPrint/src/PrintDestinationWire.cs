namespace Garvora.Print;

public static class PrintDestinationWire
{
    public static string Wire(this PrintDestination d) => d switch
    {
        PrintDestination.Device => "device",
        _ => "pc-queue",
    };

    /// <summary>
    /// Unknown or null strings give null, so callers fall back instead of failing.
    /// </summary>
    public static PrintDestination? FromWire(string? s) => s switch
    {
        "device" => PrintDestination.Device,
        "pc-queue" => PrintDestination.PcQueue,
        _ => null,
    };

    /// <summary>Được in tại máy: lựa chọn của mình trước; không thì theo cấu hình kho;
    /// không thì mặc định PC-queue. Không được in tại máy → luôn PcQueue.
    /// </summary>
    public static PrintDestination Effective(PrintDestination? mine, string? warehouseTarget, bool allowDevicePrint) =>
        allowDevicePrint ? mine ?? (FromWire(warehouseTarget) ?? PrintDestination.PcQueue) : PrintDestination.PcQueue;
}
