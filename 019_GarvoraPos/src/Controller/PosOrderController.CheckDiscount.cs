using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
	/// <summary>Applies a check discount to the ticket: a draft ticket keeps the rule in the draft;
	/// an open order gets its <c>checkDiscount</c> fields patched, then the orders are refreshed.</summary>
	public async Task<string?> ApplyCheckDiscountAsync(PosCheckDiscountRule rule, CancellationToken ct = default)
	{
		var t0 = T;
		if (t0.Location is not { } loc) return Texts.FlashActionFailed;
		if (t0.Submitting) return Texts.FlashActionFailed;
		// The fiscal edit refusal is checked before any local or remote change.
		if (t0.TargetOrder is { } refused
			&& FiscalFirstEditRefusal(refused.LocationId, refused.OrderId) is { } cashRefusal) return cashRefusal;
		var target = t0.TargetOrder;
		if (target == null)
		{
			// Draft ticket: no order to patch yet, the rule rides in the draft.
			SetTaking(x => x with { ManualDiscount = rule });
			ScheduleDraftSave();
			return null;
		}

		// Remote fields come from the rule, the current base and the ticket currency; updatedAt is
		// stamped on top.
		var fields = PosCheckDiscount.OrderFields(rule, t0.CheckDiscountBase, t0.Currency);
		fields["updatedAt"] = NowIso();

		var ok = false;
		string? error = null;
		try
		{
			var result = await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId, fields, ct);
			ok = result.Success;
			if (!ok) error = SyncErrorText(result.Error);
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "check discount patch failed"); }
		if (!ok) return Texts.FlashActionFailed + (error != null ? ": " + error : "");
		// Same-order guard: the rule is set, or cleared on removal.
		SetTaking(x => x.TargetOrder?.OrderId != target.OrderId ? x : rule == null
			? x with { ManualDiscount = null }
			: x with { ManualDiscount = rule });
		// Orders are refreshed only after a successful patch.
		LaunchRefresh(RefreshAfterAppend);
		return null;
	}

	/// <summary>Order's check discount field → the rule value.</summary>
	internal static PosCheckDiscountRule DiscountOf(OrderFile file)
		=> PosCheckDiscount.FromOrder(file.CheckDiscount?.Type, file.CheckDiscount?.Value);
}
