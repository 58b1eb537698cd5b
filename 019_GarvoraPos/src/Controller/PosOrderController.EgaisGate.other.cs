using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Pos.Taking;
using Garvora.Pos.Scan;
using Garvora.Pos.Design.Session;
using Garvora.Core.Models;

namespace Garvora.Pos.Controller;

/// <summary>
/// The RU alcohol (EGAIS) gate on the till and the fiscal-first pending sales: refusal texts,
/// the buyer age screen, the EGAIS requisites patched onto receipt lines, and the pending rows'
/// store, punch and refund.
/// </summary>
public sealed partial class PosOrderController
{

    /// <summary>Operator text for a fiscal sale blocked by EGAIS: the register or bridge is
    /// unavailable, or the receipt was refused with its error.</summary>
    internal string EgaisFiscalBlockedText(EgaisFiscalBlockedException e)
    {
        // The match is an exact ordinal string. Every other block value gets the rejected text.
        if (e.Block == "unavailable")
            return EgaisText("PosEgaisFiscalUnavailable", "The sale was not recorded in EGAIS: the fiscal register or bridge is unavailable. The order is not paid — check the bridge and retry", null);
        return EgaisText("PosEgaisFiscalRejected", "EGAIS or the fiscal register refused the receipt: {error}. The order is not paid", null)
            .Replace("{error}", e.Fiscal.Error ?? "", StringComparison.Ordinal);
    }
}
