/*
 * Turns a command's size code, money flag and input mode into button metrics, and adds a face with
 * label, icon, accessible name and tooltip. Face reads the screen design's look for the id. It
 * takes a size only in row-rendered zones other than the function pad, and passes it to Metrics.
 * Metrics lifts money commands to at least medium and scales the touch or mouse heights by
 * density. FitItem turns metrics into a width, and PosButtonTargets groups named targets by kind.
 */
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

public sealed record PosCommandMetrics(
    PosLookSize Size,
    double Height,
    double MinWidth,
    double? Width,
    bool ShowLabel,
    double FontScale,
    double PaddingX,
    bool Today);

public sealed record PosCommandFace(
    string Id,
    PosCommandMetrics Metrics,
    string Label,
    string? Icon,
    string AccessibleName,
    string? Tooltip,
    bool Money);

public static class PosCommandLook
{
    public const double TargetTouch = 56d;
    public const double TargetMouse = 40d;
    public const double CriticalTouch = 72d;
    public const double CriticalMouse = 48d;
    public const double ChipTouch = 48d;
    public const double ChipMouse = 36d;
    public const double LargeFactor = 1.25d;
    public const double LargeMinAspect = 1.5d;

    /// <summary>
    /// Null or unknown codes fall back to Md, so Code on the result yields "md".
    /// </summary>
    public static PosLookSize SizeOf(string? raw)
        => raw switch
        {
            "icon" => PosLookSize.Icon,
            "sm" => PosLookSize.Sm,
            "lg" => PosLookSize.Lg,
            _ => PosLookSize.Md,
        };

    public static string Code(PosLookSize s)
        => s switch
        {
            PosLookSize.Icon => "icon",
            PosLookSize.Sm => "sm",
            PosLookSize.Lg => "lg",
            _ => "md",
        };

    /// <summary>
    /// The pattern binds as money &amp;&amp; (size is Icon or Sm): money commands never go below
    /// Md, while Lg is kept.
    /// </summary>
    public static PosLookSize Effective(PosLookSize size, bool money)
        => money && size is PosLookSize.Icon or PosLookSize.Sm
            ? PosLookSize.Md
            : size;

    public static bool IsMoney(string id)
        => PosDesignCatalog.Element(id)?.Money ?? false;

    public static bool AppliesIn(string zone)
        => PosDesignCatalog.Zone(zone)?.Render == "row";

    private static double Round(double v)
        => Math.Round(v, MidpointRounding.AwayFromZero);

    public static PosCommandMetrics Metrics(PosLookSize size, bool money, PosLookInput input)
    {
        size = Effective(size, money);
        double density = input.Density;
        // Money commands use the critical heights. For example, touch at density 1.1 gives 72 ×
        // 1.1 = 79.2, which rounds to 79.
        double full = Round((money ? input.Touch ? CriticalTouch : CriticalMouse : input.Touch ? TargetTouch : TargetMouse) * density);

        switch (size)
        {
            case PosLookSize.Md:
                return new PosCommandMetrics(size, full, 0, null, true, 1.0, 0, true);
            case PosLookSize.Lg:
            {
                // Lg grows by 1.25 but never drops below input.Floor. With touch at density 1 it
                // is 56 × 1.25 = 70, giving a minimum width of 70 × 1.5 = 105.
                var height = Math.Max(Round(full * LargeFactor), input.Floor(money));
                return new PosCommandMetrics(size, height, Round(height * LargeMinAspect), null, true, 1.15, 16, false);
            }
            default:
            {
                double chip = Round((input.Touch ? ChipTouch : ChipMouse) * density);
                // The chip height is raised to the floor but capped at the full height. For
                // example, mouse at density 1 with a floor of 44 gives max(36, 44) = 44, then
                // min(40, 44) = 40.
                double dock = Math.Min(full, Math.Max(chip, input.Floor(money)));
                // Icon buttons are square with a fixed width and no visible label; Sm keeps its
                // label at a smaller font.
                return size == PosLookSize.Icon
                    ? new PosCommandMetrics(size, dock, dock, dock, false, 1.0, 0, false)
                    : new PosCommandMetrics(size, dock, dock, null, true, 0.875, 8, false);
            }
        }
    }

    public static PosCommandFace Face(
        PosScreenDesign? d,
        string id,
        string zone,
        string commandName,
        PosLookInput input,
        string? customLabel = null,
        string? customIcon = null)
    {
        bool custom = PosCustomButtons.IsId(id);
        bool money = !custom && IsMoney(id);
        var look = d?.Look(id);
        // The function pad always uses Md, and its label and icon ignore the design look below.
        var size = AppliesIn(zone) && zone != "functionPad" ? SizeOf(look?.Size) : PosLookSize.Md;
        var metrics = Metrics(size, money, input);

        string label;
        string? icon;
        if (custom)
        {
            label = customLabel ?? commandName;
            icon = customIcon;
        }
        else
        {
            bool locked = zone == "functionPad";
            label = locked ? commandName : look?.Label ?? commandName;
            icon = locked ? null : look?.Icon;
        }

        // Custom buttons never count as relabeled, even when their label differs from the command
        // name.
        bool relabel = !custom && label != commandName;
        // A relabeled button keeps the command name for assistive tech, for example "Pay —
        // Tender".
        var accessible = relabel ? label + " — " + commandName : label;
        // A tooltip appears only when the visible text differs from the command name or the label
        // is hidden.
        var tooltip = relabel || !metrics.ShowLabel ? accessible : null;
        return new PosCommandFace(id, metrics, label, icon, accessible, tooltip, money);
    }

    public static PosFitItem FitItem(string id, double desiredWidth, PosCommandMetrics m)
        => new(id, m.Width ?? Math.Max(Math.Max(0, desiredWidth), m.MinWidth));
}

public sealed record PosButtonTarget(string Name, bool Available = true);

public sealed class PosButtonTargets
{
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, PosButtonTarget>> _byKind;

    public PosButtonTargets(IReadOnlyDictionary<string, IReadOnlyDictionary<string, PosButtonTarget>> byKind)
        => _byKind = byKind;

    public IReadOnlyDictionary<string, PosButtonTarget>? Of(string kind)
        => _byKind.GetValueOrDefault(kind);

    public PosCustomButtonRefs ToRefs()
        => new(_byKind.ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<string>)kv.Value.Keys.ToList(), StringComparer.Ordinal));

    /// <summary>
    /// Every target built here takes the default Available = true.
    /// </summary>
    public static PosButtonTargets Of(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> names)
        => new(names.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyDictionary<string, PosButtonTarget>)kv.Value.ToDictionary(n => n.Key, n => new PosButtonTarget(n.Value), StringComparer.Ordinal),
            StringComparer.Ordinal));

    public static PosButtonTargets Empty { get; } = new(new Dictionary<string, IReadOnlyDictionary<string, PosButtonTarget>>());
}
