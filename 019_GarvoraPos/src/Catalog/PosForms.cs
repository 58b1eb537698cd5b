namespace Garvora.Pos.Catalog;

/// <summary>The physical form factor a layout record is drawn for — a phone order screen
/// differs from the touch or desktop one.</summary>
public enum PosFormFactor { Desktop, Touch, Phone }

/// <summary>
/// The thresholds are ordered so phone size beats touch. For example, Of(412, true) is Phone,
/// Of(800, true) is Touch, and Of(0, true) is Touch, because an unknown size never yields Phone. Id
/// maps any value outside the three named members to "desktop".
/// </summary>
public static class PosFormFactors
{
    /// <summary>Below this shorter-side pixel width the device is treated as a phone, even
    /// when it reports a touch display.</summary>
    public const int PhoneShortSide = 600;

    /// <summary>Derives a form factor from the shorter logical side (a non-positive value is
    /// "unknown") and the touch capability — short of <see cref="PhoneShortSide"/> is a phone
    /// (even on a touch display), else touch/desktop by the touch capability.</summary>
    public static PosFormFactor Of(int shortSide, bool touch) =>
        shortSide > 0 && shortSide < PhoneShortSide ? PosFormFactor.Phone
        : touch ? PosFormFactor.Touch : PosFormFactor.Desktop;

    /// <summary>The wire name a form factor stores — `desktop` / `touch` / `phone`.</summary>
    public static string Id(this PosFormFactor ff) => ff switch
    {
        PosFormFactor.Phone => "phone", PosFormFactor.Touch => "touch", _ => "desktop",
    };
}
