/*
 * Declares three enums with no logic: PosDesignEntryBlock, PosDesignExitKind and
 * PosDesignTicketState.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Design.Session;


/// <summary>
/// None is the zero value, so a default-initialized field reads as no block.
/// </summary>
public enum PosDesignEntryBlock { None, PaymentOpen, DeviceBusy, NeedsApproval, UnsavedTicket }

public enum PosDesignExitKind { Save, Defer, Cancel }

public enum PosDesignTicketState { Empty, Saved, Unsaved }
