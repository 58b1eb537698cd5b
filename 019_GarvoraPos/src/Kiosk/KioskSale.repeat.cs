/*
 * Declares three enums with no logic: KioskServerOrder, KioskChargePhase and KioskEvidenceSource.
 */
using Garvora.Core.Models;
using Garvora.Orders;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;

namespace Garvora.Pos.Kiosk;


/// <summary>
/// OpenUnpaid is the zero value, so an unset field of this type reads as OpenUnpaid, not
/// Unreadable.
/// </summary>
public enum KioskServerOrder { OpenUnpaid, Paid, Cancelled, Unreadable }


public enum KioskChargePhase { InFlight, Unknown, Manual, ApprovedUnrecorded }

public enum KioskEvidenceSource { TerminalSlip, TerminalHistory, Acquirer }

