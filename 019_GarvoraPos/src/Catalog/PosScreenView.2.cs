namespace Garvora.Pos.Catalog;

/// <summary>
/// One resolved surface layout for one form factor. The shell asks it
/// <see cref="Shows"/> per element and reads a zone's order via
/// <see cref="Order"/>.
/// </summary>
public sealed class PosScreenView
{
    private PosScreenView(PosResolvedScreenLayout? resolved, PosFormFactor? ff)
    {
        Resolved = resolved;
        FormFactor = ff;
    }

    /// <summary>
    /// The view without a layout: every element shows and every zone is empty.
    /// </summary>
    public static PosScreenView None { get; } = new(null, null);

    public PosResolvedScreenLayout? Resolved { get; }

    public PosFormFactor? FormFactor { get; }

    public bool HasLayout => Resolved is not null;

    /// <summary>
    /// Whether the element is shown: true unless its id is in
    /// <see cref="PosResolvedScreenLayout.Hidden"/>.
    /// </summary>
    public bool Shows(string id) => !Resolved?.Hidden.Contains(id) ?? true;

    /// <summary>
    /// The zone's element ids in order, or none when the zone has no entry.
    /// </summary>
    public IReadOnlyList<string> Order(string zone) =>
        Resolved?.Zones.GetValueOrDefault(zone) ?? [];

    /// <summary>
    /// The view of a resolved screen for a form factor; a <c>null</c>
    /// <paramref name="layout"/> yields <see cref="None"/>.
    /// </summary>
    public static PosScreenView Of(
        PosScreenLayout? layout,
        PosScreenFlags flags,
        PosFormFactor ff) =>
        layout is null
            ? None
            : new(
                PosScreenLayouts.Resolve(
                    PosScreenLayouts.PartFor(layout, ff),
                    flags),
                ff);

    /// <summary>
    /// Resolved is compared with the record's content equality, so views resolved separately from
    /// equal inputs compare equal.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is PosScreenView other
        && other.FormFactor == FormFactor
        && Equals(other.Resolved, Resolved);

    public override int GetHashCode() => HashCode.Combine(Resolved, FormFactor);
}
