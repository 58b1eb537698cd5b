/*
 * Defines the theme's design constants: colors for the brand, the kitchen palette and delivery
 * states, corner radii, and the resource-key names used to pick light or dark variants. Colors are
 * uint values in 0xRRGGBB form with no alpha byte, the form that GarvoraTheme.ToColor converts
 * into an opaque Color.
 */
namespace Garvora.UI.Theme;

public static class GarvoraTokens
{
    /// <summary>
    /// Light and dark variants are separate constants whose names end in Light and Dark; names
    /// without a suffix, such as the status colors, are single values.
    /// </summary>
    public static class Brand
    {
        public const uint BrandLight = 0x059669;
        public const uint BrandDark = 0x10B981;
        public const uint BrandDeep = 0x047857;

        public const uint InfoLight = 0x2563EB;
        public const uint InfoDark = 0x60A5FA;

        public const uint BgLight = 0xF9FAFB;
        public const uint SurfaceLight = 0xFFFFFF;
        public const uint SurfaceAltLight = 0xF1F5F9;
        public const uint BorderLight = 0xE2E8F0;
        public const uint TextPrimaryLight = 0x111827;
        public const uint TextMutedLight = 0x64748B;
        public const uint TextFaintLight = 0x94A3B8;

        public const uint BgDark = 0x0F172A;
        public const uint SurfaceDark = 0x1F2937;
        public const uint SurfaceAltDark = 0x27272A;
        public const uint BorderDark = 0x3F3F46;
        public const uint TextPrimaryDark = 0xE5E7EB;
        public const uint TextMutedDark = 0xA1A1AA;
        public const uint TextFaintDark = 0x71717A;

        public const uint Success = 0x059669;
        public const uint SuccessSoft = 0xD1FAE5;
        public const uint Warning = 0xD97706;
        public const uint WarningSoft = 0xFEF3C7;
        public const uint Danger = 0xDC2626;
        public const uint DangerSoft = 0xFEE2E2;
        public const uint Info = 0x0284C7;
        public const uint InfoSoft = 0xE0F2FE;
        public const uint Accent = 0x7C3AED;
        public const uint AccentSoft = 0xEDE9FE;
    }

    /// <summary>
    /// Plain doubles with no unit or resource key attached here; they are meant for code that
    /// builds corner radii.
    /// </summary>
    public static class Radius
    {
        public const double ExtraSmall = 6;
        public const double Small = 10;
        public const double Medium = 14;
        public const double Large = 20;
        public const double ExtraLarge = 28;
    }

    /// <summary>
    /// Nested apart from Brand, so a name such as Warn or Late can hold a different value here than
    /// in Delivery.
    /// </summary>
    public static class Kitchen
    {
        public const uint Bg = 0x09090B;
        public const uint Surface = 0x18181B;
        public const uint SurfaceAlt = 0x27272A;
        public const uint Border = 0x3F3F46;
        public const uint TextPrimary = 0xF4F4F5;
        public const uint TextMuted = 0xA1A1AA;
        public const uint TextFaint = 0x71717A;
        public const uint Fresh = 0x047857;
        public const uint Warn = 0xD97706;
        public const uint Late = 0xB91C1C;
        public const uint Emerald = 0x059669;
        public const uint Amber = 0xF59E0B;
        public const uint AmberDim = 0x2A1F05;
        public const uint Sky = 0x38BDF8;
        public const uint Violet = 0xC4B5FD;
        public const uint Red = 0xEF4444;
        public const uint NoteBg = 0x2A2305;
        public const uint NoteText = 0xFDE68A;
    }

    public static class Delivery
    {
        public const uint Delivering = 0x0D9488;
        public const uint AwaitingPickup = 0x4F46E5;
        public const uint Delivered = 0x16A34A;
        public const uint Warn = 0xB45309;
        public const uint Late = 0xDC2626;
        public const uint Online = 0x22C55E;
        public const uint Offline = 0x9CA3AF;
    }

    /// <summary>
    /// Each entry names a themed resource key plus the two keys it can take its light and dark
    /// values from; the key suffixes follow the Brand constant names, for example BrandLight and
    /// BrandDark for Garvora.Brand.Brand. Only the names are stored here: the entries hold strings,
    /// not colors, so resolving them depends on whatever dictionary defines those keys. Every entry
    /// uses the Garvora.Brand prefix.
    /// </summary>
    public static readonly (string Name, string Light, string Dark)[] ThemePairs =
    [
        ("Garvora.Brand.Brand", "Garvora.Brand.BrandLight", "Garvora.Brand.BrandDark"),
        ("Garvora.Brand.Info", "Garvora.Brand.InfoLight", "Garvora.Brand.InfoDark"),
        ("Garvora.Brand.Bg", "Garvora.Brand.BgLight", "Garvora.Brand.BgDark"),
        ("Garvora.Brand.Surface", "Garvora.Brand.SurfaceLight", "Garvora.Brand.SurfaceDark"),
        ("Garvora.Brand.SurfaceAlt", "Garvora.Brand.SurfaceAltLight", "Garvora.Brand.SurfaceAltDark"),
        ("Garvora.Brand.Border", "Garvora.Brand.BorderLight", "Garvora.Brand.BorderDark"),
        ("Garvora.Brand.TextPrimary", "Garvora.Brand.TextPrimaryLight", "Garvora.Brand.TextPrimaryDark"),
        ("Garvora.Brand.TextMuted", "Garvora.Brand.TextMutedLight", "Garvora.Brand.TextMutedDark"),
        ("Garvora.Brand.TextFaint", "Garvora.Brand.TextFaintLight", "Garvora.Brand.TextFaintDark"),
    ];
}
