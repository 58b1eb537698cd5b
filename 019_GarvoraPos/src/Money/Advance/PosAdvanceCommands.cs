using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.Advance;

/// <summary>
///     Avans: the advance command rule, gated on a location fact.
/// </summary>
public static class PosAdvanceCommands
{
    /// <summary>
    /// The rule hides the advance action by returning null outside order taking or when the
    /// location lacks this fact.
    /// </summary>
    public static class Facts
    {
        public const string Ru = "advance.ru";
    }

    /// <summary>
    ///     The action only exists in order taking while the
    ///     <see cref="Facts.Ru"/> fact is present; it is enabled when the
    ///     ticket has lines or an order and no other ticket work is in flight.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("advance", c => !c.Taking || !c.Has(Facts.Ru) ? null
            : new PosCommandState("advance",
                (c.HasLines || c.HasOrderAny) && !c.TicketBusy))
    ];
}
