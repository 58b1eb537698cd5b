/*
 * Derives the offline sequence file and queue directory from the app data root, and wires the
 * device prefix and the file counter into an OfflineRefIssuer.
 */
using System.IO;
using Garvora.Core.Platform;

namespace Garvora.Pos.Offline;

/// <summary>POS 離線佇列與單號游標的檔案位置。</summary>
public static class PosOfflineStorage
{
    /// <summary>放在 AppDataDir 根。</summary>
    public static string SeqFile(AppDataLayout layout) => Path.Combine(layout.Root, "offline-seq");

    /// <summary>
    /// The directory that FilePendingOrderStore is given, sitting beside the sequence file.
    /// </summary>
    public static string QueueDirectory(AppDataLayout layout) => Path.Combine(layout.Root, "offline-orders");

    /// <summary>組好本機發單器。</summary>
    public static OfflineRefIssuer RefIssuer(AppDataLayout layout, string installationId) =>
        new(OfflineNumbering.DevicePrefix(installationId), new FileOfflineSeqCounter(SeqFile(layout)));
}
