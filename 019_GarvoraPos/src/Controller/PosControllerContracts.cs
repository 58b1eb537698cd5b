/*
 * Declares the controller's outcome enums for comps, lifecycle steps, line edits, staff applies,
 * order-type selection, prechecks and visit opening, along with the interface for storing choice
 * memory. Each enum defaults to its first member.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;

namespace Garvora.Pos.Controller;

public enum CompOutcome { Done, Queued, Nothing, NoAccess, Offline, Gone, Unsent, Blocked, Failed }

/// <summary>
/// Load returns the memory as a string and Save takes it as a JSON string. The interface itself
/// sets no shape for that text.
/// </summary>
public interface IPosChoiceMemoryStore
{
    string Load();
    void Save(string json);
}


public enum LayawayBlock { None, Offline, BillMissing }

public enum LifecycleOutcome { Done, Queued, Nothing, NoAccess, Offline, Blocked, Failed }

public enum LineEditOutcome { Done, Queued, Nothing, Gone, Offline, NoAccess, Refused, Failed }

public enum LineStaffApplyResult { Done, Nothing, PartlyPaid, Failed }

public enum PosOrderTypeSelect { Refused, Noop, Applied }

public enum PrecheckEntry { Pay, Split, SplitBill, Debt, Qr, AmendTable, AddVariant }

public enum PrecheckEntryRefusal { LinePaid, Mixed }

public enum VisitOpenOutcome { Opened, NotBillable, NoLocation, AlreadyPaid, DepositOnSite, Failed }
