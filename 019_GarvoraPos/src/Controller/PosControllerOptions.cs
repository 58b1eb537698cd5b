using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

/// <summary>
/// Seams the controller does not build: locale, async-I/O policy, repo wiring,
/// and injectable id / clock / delay factories. The caller fills every delegate
/// the workflows need; the controller assumes they are present.
/// </summary>
public sealed record PosControllerOptions
{
	/// <summary>
	/// Locale tag persisted into new sales (default <c>"en"</c>).
	/// </summary>
	public string Locale { get; init; } = "en";

	/// <summary>
	/// Async menu-cache read policy (default: offload each I/O-bound cache read).
	/// </summary>
	public bool OffloadMenuCacheRead { get; init; } = true;

	/// <summary>
	/// How modifications interact with the first kitchen fire.
	/// </summary>
	public AddItemsMode AddItemsMode { get; init; } = AddItemsMode.Live;

	/// <summary>
	/// Punch-save policy: restaurant/hotel tables vs counter-service (counter punches `send`).
	/// </summary>
	public bool DraftForTableOrders { get; init; } = true;

	/// <summary>
	/// Whether the cashier is already in hall mode.
	/// </summary>
	public Func<bool> HallMode { get; init; }

	/// <summary>
	/// Builds the resolved location block from the chosen outlet slug.
	/// </summary>
	public Func<string, PosWorkspaceContext> WorkspaceContext { get; init; }

	/// <summary>
	/// Forgets the remembered location (bound to the same store as <see cref="WorkspaceContext"/>).
	/// </summary>
	public Action<string> ForgetWorkspaceChoice { get; init; }

	/// <summary>
	/// Current form factor; <c>null</c> hides the dock radios.
	/// </summary>
	public Func<PosFormFactor> FormFactorNow { get; init; }

	/// <summary>
	/// CSS size class; <c>null</c> hides the toggle.
	/// </summary>
	public Func<string> SizeClassNow { get; init; }

	/// <summary>
	/// Keep the dock panel on screen regardless of width (small till screen).
	/// </summary>
	public bool FunctionPad { get; init; }

	/// <summary>
	/// Prompt for a location the first time the program is used (one prompt per new device).
	/// </summary>
	public bool RequireLocationChoice { get; init; }

	/// <summary>
	/// Resource source for the controller's display strings (default English).
	/// </summary>
	public PosText Text { get; init; } = PosText.En;

	/// <summary>
	/// Clock source (testable seam).
	/// </summary>
	public TimeProvider Time { get; init; } = TimeProvider.System;

	/// <summary>
	/// Delay function (testable seam).
	/// </summary>
	public Func<TimeSpan, CancellationToken, Task> Delay { get; init; }

	/// <summary>
	/// Order-id generator.
	/// </summary>
	public Func<string> NewOrderId { get; init; }

	/// <summary>
	/// Line-id generator.
	/// </summary>
	public Func<string> NewLineId { get; init; }

	/// <summary>
	/// Fiscal op-id generator (peripheral ops).
	/// </summary>
	public Func<string> NewOpId { get; init; }

	/// <summary>
	/// Workflow error reporter <c>(e, origin)</c>.
	/// </summary>
	public Action<Exception, string> OnError { get; init; }
}
