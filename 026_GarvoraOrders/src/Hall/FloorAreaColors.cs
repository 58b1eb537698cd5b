namespace Garvora.Orders.Hall;

/// <summary>Палитра зон (порт v16 areaColors, FloorPlan.css 561-627), 0xRRGGBB.
/// Тёплый холл ВСЕГДА indoor; outdoor — отдельный янтарный акцент; улица — panel.
/// Дарк считаем runtime по фактическим панельным цветам, хардкод не тема.</summary>
public readonly record struct FloorAreaColors(
    uint Street, uint IndoorFill, uint OutdoorFill,
    uint IndoorStroke, uint OutdoorStroke, uint Label)
{
    /// <summary>Толщина штриха = клетка * 0.12, не меньше 1.5px (индоор).</summary>
    public const double IndoorStrokeCells = 0.12, IndoorMinPx = 1.5;
    /// <summary>
    /// Outdoor strokes are thinner and may go down to 1px.
    /// </summary>
    public const double OutdoorStrokeCells = 0.08, OutdoorMinPx = 1.0;
    /// <summary>Метка: размер = clamp(клетка*0.2, 10..15px) (v16 FIXED).</summary>
    public const double LabelMinPx = 10, LabelMaxPx = 15;

    /// <summary>
    /// The light indoor fill reuses the caller's canvas colour.
    /// </summary>
    public static FloorAreaColors Light(uint canvas) => new(
        Street: 0xF3F5F8, IndoorFill: canvas, OutdoorFill: 0xFDF3E1,
        IndoorStroke: 0x334155, OutdoorStroke: 0xA16207, Label: 0x475569);

    /// <summary>
    /// In the dark theme, the outdoor fill is the light amber moved 72% toward the panel colour.
    /// </summary>
    public static FloorAreaColors Dark(uint panel, uint canvas,
        uint borderStrong, uint muted) => new(
        Street: panel, IndoorFill: canvas, OutdoorFill: Mix(0xFDF3E1, panel, 0.72),
        IndoorStroke: borderStrong, OutdoorStroke: 0xA16207, Label: muted);

    /// <summary>v16 mix: per-channel round(a + (b-a)*t), t — доля b.</summary>
    public static uint Mix(uint a, uint b, double t)
    {
        // t 0 keeps a and t 1 gives b. For a 253 channel mixed toward 0 at 0.72: 253 - 182.16 =
        // 70.84, which rounds to 71. Only the low 8 bits are kept.
        uint Ch(int shift)
        {
            var ca = (a >> shift) & 0xFF;
            var cb = (b >> shift) & 0xFF;
            return (uint)Math.Round(ca + ((double)cb - ca) * t) & 0xFF;
        }
        return (Ch(16) << 16) | (Ch(8) << 8) | Ch(0);
    }
}
