using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.GiftCardLoad
{
    /// <summary>
    /// <c>POS_COMMAND_CATALOG</c>: the gift-card-load action.
    /// </summary>
    public static class PosGiftCardLoadCommand
    {
        public const string Id = "giftCardLoad";

        public static class Facts
        {
            /// <summary>
            /// Without On, or when not taking, the rule yields null; Busy or a busy ticket only
            /// disables the action.
            /// </summary>
            public const string On = "giftCardLoad.on";
            public const string Busy = "giftCardLoad.busy";
        }

        /// <summary>The single rule CATALOG — same order as the TS catalog's <c>GIFT_CARD_LOAD_COMMAND.rules</c>.</summary>
        public static IReadOnlyList<PosCommandRule> Rules { get; } =
        [
            new(Id, c => c.Has(Facts.On) && c.Taking
                ? new PosCommandState(Id, Enabled: !c.Has(Facts.Busy) && !c.TicketBusy)
                : null),
        ];
    }
}
