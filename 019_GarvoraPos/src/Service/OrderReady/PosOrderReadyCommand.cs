using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.OrderReady;

/// <summary>
/// The catalogue-integrated "order ready – call customer" command. The gate logic for calling
/// lives in <see cref="PosOrderReady"/>.
/// <para>
/// GATE: the command exists only when the catalogue set the FEATURE FLAG <c>orderReady.on</c>
/// (supplied as a fact by the app) and the terminal is taking orders; it is enabled when a
/// location is known.
/// </para>
/// </summary>
public static class PosOrderReadyCommand
{
    /// <summary>The command id.</summary>
    public const string Id = "orderReadyCall";

    /// <summary>
    /// The set's rules. The gate is the catalogue's FEATURE FLAG
    /// <c>orderReady.on</c> (<see cref="Facts"/>) together with the taking state.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule(Id, ctx =>
        {
            // Returning null removes the button entirely, whereas a false flag below only disables
            // it.
            if (!ctx.Has(Facts.On) || !ctx.Taking) return null; // no button at all (not disabled)
            // Without a location, the button shows but cannot be used.
            return new PosCommandState(Id, ctx.HasLocation);
        }),
    ];

    /// <summary>The fact keys the app supplies from the catalogue's FEATURE FLAG. Named constants
    /// shared by command, gate, and tests — a typo can never silently disable a flag.</summary>
    public static class Facts
    {
        /// <summary>
        /// This must equal the key the app supplies, or Has never matches and the command never
        /// appears.
        /// </summary>
        public const string On = "orderReady.on";
    }
}
