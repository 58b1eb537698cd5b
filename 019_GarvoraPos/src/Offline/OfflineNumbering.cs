using System.Linq;

namespace Garvora.Pos.Offline;

/// <summary>Temporary local order references. The cloud assigns the real number on sync.</summary>
public static class OfflineNumbering
{
    /// <summary>3-char device prefix of the alphanumeric device id (fallback "POS").</summary>
    public static string DevicePrefix(string deviceId)
    {
        // Only letters and digits survive; "a-1" becomes "A1", which is then padded.
        var clean = new string(deviceId.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Examples: "ab-12cd" gives "AB1", "a-1" gives "A1X", "--" gives "POS".
        return clean.Length >= 3 ? clean[..3] : clean.Length == 0 ? "POS" : clean.PadRight(3, 'X');
    }

    /// <summary>
    /// Pads to at least four digits; seq 7 with "AB1" gives "AB1-0007", while 12345 stays five
    /// digits and negatives keep their sign.
    /// </summary>
    public static string OfflineRef(string devicePrefix, int seq) =>
        devicePrefix + "-" + seq.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(4, '0');
}
