using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// The fiscal-first command: its stable id, its label and hint, its rule and the fact ids the
/// rule reads.
/// </summary>
public static class PosFiscalFirstCommands
{
    public const string Command = "payConfirmReceived";

    /// <summary>The button label and hint for the command; null for any other id.</summary>
    public static string? Label(string id, PosFiscalFirstTexts t) => id is not Command ? null : "✅ " + t.Command;
    public static string? Hint(string id, PosFiscalFirstTexts t) => id is not Command ? null : t.ConfirmHint;

    public static IReadOnlyList<string> Ids { get; } = [Command];

    /// <summary>The command is available while taking, when both facts hold.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule(Command, ctx => ctx.Taking && ctx.Has(Facts.Screen) && ctx.Has(Facts.Awaiting)
            ? new PosCommandState(Command, true) : null),
    ];

    /// <summary>The fact ids the rule reads.</summary>
    public static class Facts
    {
        /// <summary>
        /// The fact ids carry the command id as a prefix.
        /// </summary>
        public const string Screen = "payConfirmReceived.screen";
        public const string Awaiting = "payConfirmReceived.awaiting";
    }
}
