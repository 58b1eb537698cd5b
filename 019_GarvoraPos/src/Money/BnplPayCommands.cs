using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money;

// bnpl-pay: shown while taking payment at checkout; ready when BNPL methods are known, the
// till is online, the ticket is free and there is an amount due or a bill that can be saved.
public static class BnplPayCommands
{
    public static class Facts
    {
        public const string Methods = "bnpl.methods";
    }

    public static IReadOnlyList<PosCommandRule> Rules { get; } = new PosCommandRule[]
    {
        new(BnplPay.CommandId, static context =>
        {
            // Outside checkout payment no state is reported.
            if (!context.Taking || !context.Checkout) return null;
            var ready = context.Has(Facts.Methods) && context.Online && !context.TicketBusy
                        && (context.HasOrder && context.Has("money.due") || PosBillAutoSave.CanSave(context));
            return new PosCommandState(BnplPay.CommandId, ready, 0);
        }),
    };
}
