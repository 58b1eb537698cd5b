using System.IO;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Sync;

namespace Garvora.App.Pos;

/// <summary>The till's state its pages and the command facts read beside what <see cref="ComposeAsync"/> builds.</summary>
internal sealed partial class PosMode
{
    /// <summary>True while a cash-shift action (open, close, X report) of the shift page runs.</summary>
    public StateCell<bool> ShiftBusy { get; } = new(false);

    /// <summary>The sales whose fiscal receipt is still owed: the sale sagas the controller keeps in the till's folder.</summary>
    public SaleSagaStore SaleSagas { get; private set; } = null!;

    /// <summary>The owner's employees (<c>staff/employees.json</c>, through 026's <c>StaffRepository</c>), the couriers of
    /// the orders page among them; none until the composition hands the repository's read on.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<EmployeeEntry>>> Employees { get; set; } =
        _ => Task.FromResult<IReadOnlyList<EmployeeEntry>>([]);

    /// <summary>The bridge's print jobs as last read for the print queue.</summary>
    public StateCell<BridgeJobsRead> PrintJobs { get; } = new(BridgeJobsRead.NoBridge);
}
