using Garvora.Pos.Catalog;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>
/// Command catalog for the waitlist: offers opening the waitlist to hall admins when the window
/// fact is present, enabled only while a location is selected.
/// </summary>
public static class WaitlistCommands
{
    public static class Facts
    {
        public const string Window = "waitlist.window";
    }

    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule("waitlistOpen", c =>
        {
            // Null hides the command entirely. When the fact and role are present but no location
            // is selected, the command shows as disabled instead.
            if (!c.CanHallAdmin || !c.Has(Facts.Window)) return null;
            return new PosCommandState("waitlistOpen", c.HasLocation, 0);
        }),
    ];
}
