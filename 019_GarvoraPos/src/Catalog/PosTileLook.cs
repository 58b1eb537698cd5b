using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>Per-project presentation blob (`posLook`) with the resolver
/// model of the front pages (mirror posOptionsToLook + posTileModel +
/// posTileLook). Unknown codes fall back per axis.</summary>
public sealed record PosTileLook
{
    /// <summary>
    /// Ordinal comparison, so key names match case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> Keys = new HashSet<string>(StringComparer.Ordinal)
    {
        "density", "tileColumns", "tileSize", "showImages", "imageAspect",
        "imageFit", "tileRadius", "nameLines", "textAlign", "showPrices",
        "showCartBadge", "placeholder", "tileStyle", "tileColorMode",
    };

    public PosTileDensity Density { get; init; }
    public int Columns { get; init; }
    public PosTileSize Size { get; init; } = PosTileSize.Md;
    public bool ShowImages { get; init; } = true;
    public PosImageAspect ImageAspect { get; init; } = PosImageAspect.R4x3;
    public PosImageFit ImageFit { get; init; }
    public PosTileRadius Radius { get; init; } = PosTileRadius.Lg;
    public bool RadiusSet { get; init; }
    public int NameLines { get; init; } = 2;
    public PosTileTextAlign TextAlign { get; init; }
    public bool ShowPrices { get; init; } = true;
    public bool ShowCartBadge { get; init; } = true;
    public PosTilePlaceholder Placeholder { get; init; }
    public PosTileStyle Style { get; init; }
    public PosTileColorMode ColorMode { get; init; }

    public static PosTileLook Of(JsonObject? o)
    {
        var d = new PosTileLook();
        if (o is null) return d;
        // The undefined -1 fallback lets a missing or unknown code be told apart from an explicit
        // Lg, so RadiusSet is true only for a recognised code.
        var r = PosLookCodes.Pick<PosTileRadius>(o, "tileRadius", (PosTileRadius)(-1));
        // When Int yields no number, Columns stays 0, which means auto-fit; a manual count is 2 to
        // 8.
        return new PosTileLook
        {
            Density = PosLookCodes.Pick(o, "density", d.Density),
            Columns = PosLookCodes.Int(o, "tileColumns", 2, 8) ?? 0,
            Size = PosLookCodes.Pick(o, "tileSize", d.Size),
            ShowImages = PosLookCodes.Bool(o, "showImages") ?? d.ShowImages,
            ImageAspect = PosLookCodes.Pick(o, "imageAspect", d.ImageAspect),
            ImageFit = PosLookCodes.Pick(o, "imageFit", d.ImageFit),
            Radius = Enum.IsDefined(r) ? r : d.Radius,
            RadiusSet = Enum.IsDefined(r),
            NameLines = PosLookCodes.Int(o, "nameLines", 1, 3) ?? d.NameLines,
            TextAlign = PosLookCodes.Pick(o, "textAlign", d.TextAlign),
            ShowPrices = PosLookCodes.Bool(o, "showPrices") ?? d.ShowPrices,
            ShowCartBadge = PosLookCodes.Bool(o, "showCartBadge") ?? d.ShowCartBadge,
            Placeholder = PosLookCodes.Pick(o, "placeholder", d.Placeholder),
            Style = PosLookCodes.Pick(o, "tileStyle", d.Style),
            ColorMode = PosLookCodes.Pick(o, "tileColorMode", d.ColorMode),
        };
    }

    /// <summary>Mirror of tileModelOf.minTileWidth (Normal scale).</summary>
    public double MinTileWidth(double k = 1) =>
        Math.Round((ShowImages ? Size switch
        {
            PosTileSize.Sm => 130,
            PosTileSize.Lg => 190,
            _ => 150,
        } : Size == PosTileSize.Lg ? 160 : 130) * k);
    public double Gap => Density == PosTileDensity.Compact ? 4 : 8;

    /// <summary>Mirror of TILE_MANUAL_SHRINK (0.8).</summary>
    public const double ManualShrink = 0.8;

    /// <summary>Manual-column floor (mirror minManualTileWidth).</summary>
    public double MinManualTileWidth(double k = 1) =>
        Math.Round(MinTileWidth(k) * ManualShrink);

    /// <summary>Auto-fit columns (Columns=0) or manual (mirror
    /// posOptionsToLook.tileColumnsFor): position keeps its own cells, then
    /// ALL shrink ×0.8 ONLY at grid overflow — values under the Normal
    /// minimum allowed (the family minimum is Normal's only).</summary>
    public int ColumnsFor(double gridWidth, double k = 1)
    {
        // The +0.5 absorbs half-pixel rounding in the grid width. The result stays within 1 to 8,
        // and an unmeasured grid gives 1. With a 150 tile and gap 8, a 695 grid gives floor(695.5
        // / 158) = 4.
        int Fit(double grid, double cell) =>
            grid <= 0 ? 1 : Math.Clamp((int)Math.Floor((grid + 0.5) / cell), 1, 8);
        if (Columns == 0) return Fit(gridWidth, MinTileWidth(k) + Gap);
        // A manual count is capped by how many shrunk cells fit: 6 columns in a 600 grid with a
        // 120 floor give floor(600.5 / 128) = 4.
        return Math.Max(1, Math.Min(Columns, Fit(gridWidth, MinManualTileWidth(k) + Gap)));
    }

    /// <summary>Manual tile width (mirror tileColumnWidth): fill the grid
    /// width at the present columns ("as big as current columns allow"),
    /// reflowing as cells grow; auto-fit keeps the per-look minimum.</summary>
    public double TileWidthFor(double gridWidth, double k = 1)
    {
        // Auto-fit and an unmeasured grid both use the plain minimum width.
        if (Columns == 0 || gridWidth <= 0) return MinTileWidth(k);
        var cols = ColumnsFor(gridWidth, k);
        // Cells grow to fill the row but never drop below the manual floor: 600 / 4 − 8 = 142.
        return Math.Max(MinManualTileWidth(k), Math.Floor(gridWidth / cols - Gap));
    }

    /// <summary>
    /// Height is width over the aspect ratio: 160 wide at 4:3 gives 120.
    /// </summary>
    public double PhotoHeight(double width) =>
        Math.Round(width / AspectRatio(ImageAspect));

    public static double AspectRatio(PosImageAspect a) => a switch
    {
        PosImageAspect.Square => 1,
        PosImageAspect.R3x2 => 1.5,
        PosImageAspect.Wide => 16.0 / 9.0,
        _ => 4.0 / 3.0,
    };
    /// <summary>Name scale token for the name font (lg grows ×1.15).</summary>
    public double FontScale => Size == PosTileSize.Lg ? 1.15 : 1;

    /// <summary>tileRadius chosen ⇒ DIP radius; NULL = follow the style
    /// preset for look.</summary>
    public double? RadiusDip => RadiusSet ? Radius switch
    {
        PosTileRadius.None => 0,
        PosTileRadius.Sm => 6,
        PosTileRadius.Md => 8,
        PosTileRadius.Xl => 16,
        _ => 12,
    } : null;

    /// <summary>
    /// The tint applies only in Category mode, with images hidden and a non-empty category id.
    /// </summary>
    public bool CategoryTint(string? categoryId) =>
        ColorMode == PosTileColorMode.Category && !ShowImages
        && !string.IsNullOrEmpty(categoryId);

    public static string Initials(string? name)
    {
        var t = (name ?? "").Trim();
        // This takes the first two characters of the trimmed name, not word initials: "ann lee"
        // gives "AN".
        return t.Length == 0 ? "" : t[..Math.Min(2, t.Length)].ToUpperInvariant();
    }

    // Mirror of catCardColors (deterministic 31-multiplier hash, unsigned
    // 32-bit semantics).
    static readonly uint[] CategoryLight =
    { 0xFFFDE68A, 0xFFBBF7D0, 0xFFBFDBFE, 0xFFFBCFE8,
      0xFFDDD6FE, 0xFFFED7AA, 0xFFA7F3D0, 0xFFE5E7EB };
    /// <summary>
    /// This has the same length and order as the light list, so one hash index picks a matching
    /// light/dark pair.
    /// </summary>
    static readonly uint[] CategoryDark =
    { 0xFF92400E, 0xFF166534, 0xFF1E40AF, 0xFF9D174D,
      0xFF5B21B6, 0xFF9A3412, 0xFF115E59, 0xFF4B5563 };

    public static uint CategoryArgb(string categoryId, bool dark)
    {
        // Overflow wraps modulo 2^32, so the same id always hashes to the same swatch. "A" gives
        // 65 % 8 = 1, the second swatch.
        unchecked
        {
            uint hash = 0;
            foreach (var c in categoryId) hash = hash * 31 + c;
            var swatches = dark ? CategoryDark : CategoryLight;
            return swatches[hash % swatches.Length];
        }
    }

    /// <summary>Paired reading ink (mirror catCardText).</summary>
    public static uint CategoryTextArgb(bool dark) =>
        dark ? 0xFFF3F4F6 : 0xFF1F2937;
}
