/*
 * Holds the numeric design tokens as compile-time constants: colours packed as 0xRRGGBB in a uint
 * and grouped by screen area, corner radii as doubles, and a table that pairs each themed base
 * name with its light and dark keys. The colour numbers carry no alpha. GarvoraTheme.ToColor
 * unpacks them by shifting, so 0xDC2626 becomes R=0xDC, G=0x26, B=0x26 with alpha 255 unless the
 * caller passes another alpha. Each shifted value is cast to byte, so any number above 0xFFFFFF
 * silently loses its top byte. Code that paints without the XAML dictionary reads these numbers
 * directly, as GarvoraTheme does for the danger button.
 */
namespace Garvora.UI.Theme;

/// <summary>
/// Числа дизайн-токенов. Код, которому нужен цвет без XAML-словаря,
/// берёт эти числа из этого класса.
/// </summary>
public static class GarvoraTokens
{
    /// <summary>
    /// Colours that depend on the theme come as couples with Light and Dark suffixes; the rest are
    /// single values. The suffixed names follow the same pattern as the light and dark keys in
    /// ThemePairs at the end of this class, for example BrandLight and Garvora.Brand.BrandLight.
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// BrandDeep has no Dark partner and no entry in ThemePairs, so it stays the same number in
        /// both themes.
        /// </summary>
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
        /// <summary>
        /// Success holds the same number as BrandLight but is a separate constant, so editing one
        /// leaves the other unchanged.
        /// </summary>
        public const uint Success = 0x059669;
        public const uint SuccessSoft = 0xD1FAE5;
        public const uint Warning = 0xD97706;
        public const uint WarningSoft = 0xFEF3C7;
        /// <summary>
        /// GarvoraTheme.ApplyDensity uses this value for the danger button background: full opacity
        /// at rest, 0.9 under the pointer and 0.8 when pressed, with white text in all three
        /// states.
        /// </summary>
        public const uint Danger = 0xDC2626;
        public const uint DangerSoft = 0xFEE2E2;
        public const uint Info = 0x0284C7;
        public const uint InfoSoft = 0xE0F2FE;
        public const uint Accent = 0x7C3AED;
        public const uint AccentSoft = 0xEDE9FE;
    }

    /// <summary>Ритм очереди выдачи: «в пути» / «заберут» / «сдан».</summary>
    public static class Delivery
    {
        /// <summary>
        /// These are single values with no Light/Dark variant. Late repeats the number of
        /// Brand.Danger, but the two constants change independently.
        /// </summary>
        public const uint Delivering = 0x0D9488;
        public const uint AwaitingPickup = 0x4F46E5;
        public const uint Delivered = 0x16A34A;
        public const uint Warn = 0xB45309;
        public const uint Late = 0xDC2626;
        public const uint Online = 0x22C55E;
        public const uint Offline = 0x9CA3AF;
    }

    /// <summary>
    /// Карта зала и номеров: столики по состояниям, гость
    /// (selected+unavailable), номера по состояниям, значки
    /// 'Attention'/'Neutral' и холст карты.
    /// </summary>
    public static class Floor
    {
        /// <summary>
        /// Each table, guest and room state defines the same four parts: Fill, Stroke, Text and
        /// Seat. Badges define a fill and Text, and some also add a Stroke.
        /// </summary>
        public const uint TableFreeFill = 0xFFFFFF;
        public const uint TableFreeStroke = 0x64748B;
        public const uint TableFreeText = 0x1F2937;
        public const uint TableFreeSeat = 0xE5E7EB;
        public const uint TableOccupiedFill = 0xDBEAFE;
        public const uint TableOccupiedStroke = 0x2563EB;
        public const uint TableOccupiedText = 0x1E3A8A;
        public const uint TableOccupiedSeat = 0xBFDBFE;
        /// <summary>
        /// The ready state repeats the occupied state's Fill, Text and Seat numbers exactly, so the
        /// only difference between the two is the Stroke.
        /// </summary>
        public const uint TableReadyFill = 0xDBEAFE;
        public const uint TableReadyStroke = 0x15803D;
        public const uint TableReadyText = 0x1E3A8A;
        public const uint TableReadySeat = 0xBFDBFE;
        public const uint TableReservationNowFill = 0xFEF3C7;
        public const uint TableReservationNowStroke = 0xB45309;
        public const uint TableReservationNowText = 0x78350F;
        public const uint TableReservationNowSeat = 0xFDE68A;
        public const uint TableReservationSoonFill = 0xFFFBEB;
        public const uint TableReservationSoonStroke = 0xD97706;
        public const uint TableReservationSoonText = 0x92400E;
        public const uint TableReservationSoonSeat = 0xFEF3C7;
        public const uint TableCleaningFill = 0xE0F2FE;
        public const uint TableCleaningStroke = 0x0284C7;
        public const uint TableCleaningText = 0x0C4A6E;
        public const uint TableCleaningSeat = 0xBAE6FD;
        public const uint TableClosedFill = 0xE5E7EB;
        public const uint TableClosedStroke = 0x4B5563;
        public const uint TableClosedText = 0x374151;
        public const uint TableClosedSeat = 0xD1D5DB;
        public const uint TableBadgeCall = 0xDC2626;
        public const uint TableBadgeCallText = 0xFFFFFF;
        public const uint TableBadgeReady = 0x15803D;
        public const uint TableBadgeReadyText = 0xFFFFFF;
        public const uint TableBadgeClosed = 0x4B5563;
        public const uint TableBadgeClosedText = 0xFFFFFF;
        public const uint TableBadgeCleaning = 0x0369A1;
        public const uint TableBadgeCleaningText = 0xFFFFFF;
        public const uint TableBadgeReservationNow = 0xB45309;
        public const uint TableBadgeReservationNowText = 0xFFFFFF;
        /// <summary>
        /// This is the only table badge whose text is not 0xFFFFFF and the only one with a Stroke.
        /// Its fill, text and stroke repeat TableReservationSoonFill, TableReservationSoonText and
        /// TableReservationSoonStroke.
        /// </summary>
        public const uint TableBadgeReservationSoon = 0xFFFBEB;
        public const uint TableBadgeReservationSoonText = 0x92400E;
        public const uint TableBadgeReservationSoonStroke = 0xD97706;
        public const uint GuestUnavailableFill = 0xF3F4F6;
        public const uint GuestUnavailableStroke = 0x6B7280;
        public const uint GuestUnavailableText = 0x4B5563;
        public const uint GuestUnavailableSeat = 0xE5E7EB;
        public const uint GuestSelectedFill = 0xDCFCE7;
        public const uint GuestSelectedStroke = 0x15803D;
        public const uint GuestSelectedText = 0x14532D;
        public const uint GuestSelectedSeat = 0xBBF7D0;
        public const uint RoomAvailableFill = 0xF0FDF4;
        public const uint RoomAvailableStroke = 0x16A34A;
        public const uint RoomAvailableText = 0x14532D;
        public const uint RoomAvailableSeat = 0xDCFCE7;
        public const uint RoomOccupiedFill = 0xDBEAFE;
        public const uint RoomOccupiedStroke = 0x2563EB;
        public const uint RoomOccupiedText = 0x1E3A8A;
        public const uint RoomOccupiedSeat = 0xBFDBFE;
        public const uint RoomReservedFill = 0xE0F2FE;
        public const uint RoomReservedStroke = 0x0284C7;
        public const uint RoomReservedText = 0x075985;
        public const uint RoomReservedSeat = 0xBAE6FD;
        public const uint RoomDirtyFill = 0xFEF3C7;
        public const uint RoomDirtyStroke = 0xD97706;
        public const uint RoomDirtyText = 0x78350F;
        public const uint RoomDirtySeat = 0xFDE68A;
        public const uint RoomCleaningFill = 0xFEF9C3;
        public const uint RoomCleaningStroke = 0xA16207;
        public const uint RoomCleaningText = 0x713F12;
        public const uint RoomCleaningSeat = 0xFEF08A;
        public const uint RoomInspectedFill = 0xF7FEE7;
        public const uint RoomInspectedStroke = 0x65A30D;
        public const uint RoomInspectedText = 0x365314;
        public const uint RoomInspectedSeat = 0xECFCCB;
        public const uint RoomOutOfOrderFill = 0xF1F5F9;
        public const uint RoomOutOfOrderStroke = 0x64748B;
        public const uint RoomOutOfOrderText = 0x334155;
        public const uint RoomOutOfOrderSeat = 0xE2E8F0;
        /// <summary>
        /// The needs-cleaning badge adds a Stroke, while the out-of-service badge has only a fill
        /// and text.
        /// </summary>
        public const uint RoomBadgeNeedsCleaning = 0xB45309;
        public const uint RoomBadgeNeedsCleaningText = 0xFFFFFF;
        public const uint RoomBadgeNeedsCleaningStroke = 0xD97706;
        public const uint RoomBadgeOutOfService = 0x4B5563;
        public const uint RoomBadgeOutOfServiceText = 0xFFFFFF;
        /// <summary>
        /// Attention has Fill, Stroke and Text, while Neutral is a badge fill with Text, matching
        /// the two badge kinds named in this class's summary.
        /// </summary>
        public const uint AttentionFill = 0xFEE2E2;
        public const uint AttentionStroke = 0xDC2626;
        public const uint AttentionText = 0x7F1D1D;
        public const uint NeutralBadge = 0x334155;
        public const uint NeutralBadgeText = 0xFFFFFF;
        /// <summary>
        /// These three values colour the map surface itself (background, walls and grid) and not
        /// any table or room state.
        /// </summary>
        public const uint CanvasBackground = 0xFEFDFB;
        public const uint CanvasWall = 0x334155;
        public const uint CanvasGrid = 0xE7E5E4;
    }

    /// <summary>
    /// GarvoraTheme.Apply always sets ThemeMode.Dark for the kitchen palette, and this group
    /// correspondingly has one set of values with no Light/Dark variants.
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

    /// <summary>
    /// Radii are doubles, not packed colours, so they never pass through ToColor. They have no
    /// light or dark variant and grow from 6 for ExtraSmall to 28 for ExtraLarge.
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
    /// (базовое имя, светлый ключ, тёмный ключ) — пары ключей
    /// Color.*/Brush.* в GarvoraTheme.xaml.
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
