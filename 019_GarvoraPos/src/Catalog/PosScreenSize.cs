namespace Garvora.Pos.Catalog;

/// <summary>
/// Physical size of a POS screen, from a pure signal: display metrics, or an
/// edited value. No IO. The raw diagonal is carried beside its size class,
/// because the value cannot be recovered from the class.
/// </summary>
public sealed record PosScreenSize(
  PosScreenSizeClass Class,
  PosScreenSizeSource Source,
  double? DiagonalIn)
{
  public string Id => Class.Id;

  /// <summary>Read from the class, never recomputed.</summary>
  public int MinTicketRows => Class.MinTicketRows;

  /// <summary>
  /// Any source other than Passport or Manual reports "estimate", including values outside the
  /// named members.
  /// </summary>
  public string SourceId => Source switch
  {
    PosScreenSizeSource.Passport => "passport",
    PosScreenSizeSource.Manual   => "manual",
    _                             => "estimate",
  };
}

/// <summary>
/// A display's RAW geometry, as the platform reports it.
/// </summary>
public sealed record PosScreenProbe(
  double? DiagonalIn,
  int PxW,
  int PxH,
  double? Scale)
{
  public static PosScreenProbe Unknown { get; } = new(null, 0, 0, null);

  /// <summary>
  /// A null, non-finite, zero or negative scale falls back to 1, so the dip sizes never divide by
  /// zero or turn NaN. For example, 2560x1600 at scale 2 gives ShortDip 800 and LongDip 1280.
  /// </summary>
  private double K => Scale is { } s && double.IsFinite(s) && s > 0 ? s : 1d;

  /// <summary>Dips, not hardware pixels.</summary>
  public double ShortDip => Math.Min(PxW, PxH) / K;
  public double LongDip  => Math.Max(PxW, PxH) / K;

  /// <summary>Implied dips per mm.</summary>
  public double? DipPerMm => PosScreenSizeClass.DipPerMm(DiagonalIn, PxW, PxH, Scale);
}

/// <summary>
/// EDID base-block parsing. Pure: the input is bytes, so it is testable on
/// any platform.
/// </summary>
public static class PosEdid
{
  private static readonly byte[] Header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

  /// <summary>
  /// Physical size in mm. Detailed-timing descriptor first, the coarse cm
  /// bytes as fallback.
  /// </summary>
  public static (double WidthMm, double HeightMm)? SizeMm(ReadOnlySpan<byte> edid)
  {
    // A base block is 128 bytes and opens with a fixed 8-byte header. Shorter or mismatched input
    // returns null instead of reading the wrong bytes.
    if (edid.Length < 128 || !edid[..8].SequenceEqual(Header)) return null;

    // These are the pixel-clock bytes of the first detailed timing descriptor. Zero means that
    // slot holds no timing, so its size bytes are ignored.
    var px = edid[54] | (edid[55] << 8);
    if (px != 0)
    {
      // The low 8 bits sit in bytes 66 and 67, and the upper 4 bits in the nibbles of byte 68. For
      // example, 66=0x56, 67=0xC0, 68=0x10 gives 342x192 mm.
      int w = edid[66] | ((edid[68] & 0xF0) << 4);
      int h = edid[67] | ((edid[68] & 0x0F) << 8);
      // Smaller sizes fall through to the cm bytes instead of being returned.
      if (w >= 50 && h >= 30) return (w, h);  // 5x3 cm floor
    }
    // These are whole cm, so 34 and 19 give 340x190 mm. A zero in either byte means no size and
    // returns null.
    int cm = edid[21], cmH = edid[22];
    return cm > 0 && cmH > 0 ? (cm * 10d, cmH * 10d) : null;
  }

  public static double? DiagonalIn(ReadOnlySpan<byte> edid)
  {
    return SizeMm(edid) is var (w, h) ? PosScreenSizeClass.DiagonalFromMm(w, h) : null;
  }

  /// <summary>
  /// Device interface id -> registry path, no IO: parse the id, return the
  /// key and do the read elsewhere. Windows ids are
  /// <c>\\?\DISPLAY#GSM5BAB#4&amp;2B61C486&amp;0&amp;UID0#{guid}</c> →
  /// <c>SYSTEM\CurrentControlSet\Enum\DISPLAY\GSM5BAB\4&amp;2B61C486&amp;0&amp;UID0\Device Parameters</c>,
  /// value <c>EDID</c>.
  /// </summary>
  public static string? WindowsRegistryPath(string deviceInterfaceId)
  {
    if (string.IsNullOrWhiteSpace(deviceInterfaceId)) return null;
    var parts = deviceInterfaceId.Split('#');
    // The first segment may carry the "\\?\" prefix, so only its ending is checked.
    if (parts.Length < 3 || !parts[0].EndsWith("DISPLAY", StringComparison.OrdinalIgnoreCase)) return null;

    // Allowlist of id characters: no backslash reaches the registry path.
    static bool safe(string s) => s.Length is > 0 and < 128
      && s.All(c => char.IsLetterOrDigit(c) || c is '&' or '-' or '.' or '_');

    var model = parts[1];   // GSM5BAB — the EDID vendor+product codes
    var instance = parts[2];

    return safe(model) && safe(instance)
      ? $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{model}\{instance}\Device Parameters"
      : null;
  }

  /// <summary>
  /// Does this wayland connector name (<c>eDP-1</c>) describe the same port
  /// as this DRM connector dir <c>card0-eDP-1</c>? The card prefix is
  /// dropped and <c>-A-</c>/<c>-B-</c> segments are folded on both sides
  /// before an exact, case-insensitive compare.
  /// </summary>
  public static bool SameDrmConnector(string drmDir, string output)
  {
    var d = drmDir;
    int i = d.IndexOf('-');
    // The prefix is stripped only when the name starts with "card" and has a hyphen, so
    // "card0-eDP-1" becomes "eDP-1".
    if (d.StartsWith("card", StringComparison.Ordinal) && i > 0) d = d[(i + 1)..];

    return string.Equals(Norm(d), Norm(output), StringComparison.OrdinalIgnoreCase);

    // Both sides are folded the same way, so "DP-A-1" and "DP-1" compare equal.
    static string Norm(string s) => s.Replace("-A-", "-", StringComparison.Ordinal)
      .Replace("-B-", "-", StringComparison.Ordinal);
  }
}
