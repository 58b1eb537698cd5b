/*
 * Declares the kiosk enums for card blocks, manual actions, order gates, payment methods, PIN
 * input, print follow-ups, shift and terminal sources, and screen steps. Each one defaults to its
 * first member.
 */
using Garvora.Core.Models;
using Garvora.Orders;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;

namespace Garvora.Pos.Kiosk;

public enum KioskCardBlock { DisabledInSettings, NoTerminal, NoShift, Offline }

public enum KioskManualAction { Reconcile, Paid, NotPaid, ChargedSettledElsewhere, SettleApproved, DismissApproved }

/// <summary>
/// Allowed is member zero, so a default-initialized KioskOrderGate reads as Allowed.
/// </summary>
public enum KioskOrderGate { Allowed, ChargePending, AlreadyPaid, AlreadyCancelled, ServerUnreadable }

public enum KioskPayMethod { Card, Counter }

public enum KioskPinInput { Numeric, LegacyText }

public enum KioskPinKind { None, Canonical, Legacy, Untypeable }

/// <summary>
/// There are six members, numbered None=0 to ReconcileOnRegister=5, so the default is None.
/// </summary>
public enum KioskPrintNext { None, RetrySame, WaitQueue, Copy, CheckPrinter, ReconcileOnRegister }
public enum KioskShiftSource { Device, Auto }

public enum KioskStep { Attract, OrderType, Menu, Checkout, Paying, Done }

public enum KioskTerminalSource { Location, Device, Auto }
