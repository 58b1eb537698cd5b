/*
 * Immutable record pairing a scan action with two optional order summaries and a busy flag,
 * compared by value.
 */
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Controller;

public sealed record BillScanCheck(
    BillScanAction Action,
    OrderSummary? Found,
    OrderSummary? Current,
    bool Busy);
