/*
 * Runs the ticket's customer panel and the customer attached to a ticket. When a customer is
 * attached, opening the panel shows the card tab; otherwise it shows the find tab. The find tab
 * loads the guest directory, debt balances and memberships in the background. The card tab loads
 * that customer's history, debt and memberships. Attaching or detaching writes to the draft or
 * patches the open order, then rechecks the coupon.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
	public void OpenCustomer()
	{
		var c = T.Customer;
		CustomerUi.Value = new PosCustomerUi { Open = true, Tab = c != null ? "card" : "find" };
		if (c != null) LoadCustomerCard(c); else LoadCustomerSources();
	}

	public void CloseCustomer() => CustomerUi.Value = new PosCustomerUi();

	public void SetCustomerTab(string tab)
	{
		var u = CustomerUi.Value;
		var c = T.Customer;
		var want = tab == "card" && c != null ? "card" : "find";
		CustomerUi.Value = u with { Tab = want };
		// Sources load only when nothing is loading and all three lists are still empty, so
		// sources that all came back empty reload on the next switch to find.
		if (want == "find" && !u.LoadingSources && u.Debts.Count == 0 && u.Directory.Count == 0 && u.Memberships.Count == 0)
			LoadCustomerSources();
		if (want == "card" && c != null && u.Card == null)
			LoadCustomerCard(c);
	}

	private void LoadCustomerSources()
	{
		var locId = T.Location?.Id;
		if (locId == null) return;
		CustomerUi.Update(static u => u with { LoadingSources = true });
		Launch(async ct =>
		{
			IReadOnlyList<DirectoryGuest> directory; IReadOnlyList<DebtRecord>? ledger;
			try { var d = await LoadGuestDirectoryAsync(ct); directory = d; }
			catch (Exception ex) when (ex is not OperationCanceledException) { directory = []; }
			try { var l = await LoadDebtLedgerAsync(locId, ct); ledger = l; }
			catch (Exception ex) when (ex is not OperationCanceledException) { ledger = null; }
			var memberships = await LoadMembershipsAsync(locId, ct);
			// Each source fails on its own: a directory failure gives an empty list and
			// DirectoryOff, a ledger failure passes null to Debts.Balances, and a membership
			// failure gives an empty array. Results are dropped if the panel has closed.
			CustomerUi.Update(u => !u.Open ? u : u with
			{
				LoadingSources = false, Directory = directory, DirectoryOff = directory.Count == 0,
				Debts = Debts.Balances(ledger), Memberships = memberships ?? Array.Empty<PosMembership>(),
			});
		});
	}

	private void LoadCustomerCard(PosTicketCustomer c)
	{
		var locId = T.Location?.Id;
		if (locId == null) return;
		CustomerUi.Update(static u => u with { Card = new PosCustomerCard(true, null, null, null) });
		Launch(async ct =>
		{
			var digits = c.Digits; PosCustomerHistory? history = null; double? debt = null;
			var read = _s.DataText;
			// History is read only when a data reader is set; a blank or failed read leaves it
			// null.
			if (read != null)
			{
				try
				{
					var owner = await OwnerAsync(ct);
					var raw = await read(PosCustomer.HistoryKey(owner, locId, digits), ct);
					history = string.IsNullOrWhiteSpace(raw) ? null : PosCustomer.History(JsonNode.Parse(raw) as JsonObject);
				}
				catch (Exception ex) when (ex is not OperationCanceledException) { history = null; }
			}
			try
			{
				var ledger = await LoadDebtLedgerAsync(locId, ct);
				debt = Debts.BalanceOf(ledger, digits);
			}
			catch (Exception ex) when (ex is not OperationCanceledException) { debt = null; }
			var list = await LoadMembershipsAsync(locId, ct);
			var memberships = list != null ? PosCustomer.MembershipsOf(list, digits) : null;
			// The result is discarded if the panel closed or another customer was attached during
			// the load, so a slow load cannot fill in the wrong card.
			if (!CustomerUi.Value.Open || T.Customer?.Digits != digits) return;
			CustomerUi.Update(u => u with { Card = new PosCustomerCard(false, history, debt, memberships) });
		});
	}

	private async Task<IReadOnlyList<PosMembership>?> LoadMembershipsAsync(string locationId, CancellationToken ct)
	{
		try
		{
			var owner = await OwnerAsync(ct);
			// Any failure other than cancellation returns null.
			return PosCustomer.ParseMemberships(await _s.Post("/admin/commerce/memberships/list",
				new JsonObject { ["userId"] = owner, ["locationId"] = locationId }, ct));
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
	}

	public IReadOnlyList<PosCustomerCandidate> CustomerCandidates(string query)
	{
		var u = CustomerUi.Value;
		// Uses only the lists already loaded into the panel and starts no loading itself.
		return PosCustomer.Candidates(query, u.Directory, u.Debts, u.Memberships, 8);
	}

	public async Task<string?> AttachCustomerAsync(PosTicketCustomer c, string operatorSub, CancellationToken ct = default)
	{
		if (!PosCustomer.PhoneOk(c.Phone)) return Texts.FlashActionFailed;
		// The phone is stored in E.164 form; a blank name becomes null and a non-blank one is
		// trimmed.
		var norm = new PosTicketCustomer(PosCustomer.E164(c.Phone), string.IsNullOrWhiteSpace(c.Name) ? null : c.Name.Trim());
		var error = await WriteCustomerAsync(norm, false, ct);
		if (error != null) return error;
		// The customer is remembered per location and operator only after a successful write, and
		// LastCustomer reads it back under the same lock.
		lock (_lastCustomers) _lastCustomers[PosCustomer.LastKey(T.Location?.Id, operatorSub)] = norm;
		if (CustomerUi.Value.Open) { CustomerUi.Update(u => u with { Tab = "card" }); LoadCustomerCard(norm); }
		return null;
	}

	public async Task<string?> DetachCustomerAsync(CancellationToken ct = default)
	{
		// cleared is true only when an open order is targeted; a draft ticket just drops the
		// customer.
		var error = await WriteCustomerAsync(null, T.TargetOrder != null, ct);
		if (error != null) return error;
		CustomerUi.Update(static u => u with { Tab = "find", Card = null });
		return null;
	}

	public PosTicketCustomer? LastCustomer(string operatorSub)
	{
		lock (_lastCustomers) return _lastCustomers.GetValueOrDefault(PosCustomer.LastKey(T.Location?.Id, operatorSub));
	}

	private async Task<string?> WriteCustomerAsync(PosTicketCustomer? c, bool cleared, CancellationToken ct)
	{
		var error = await WriteCustomerFieldAsync(c, cleared, ct);
		if (error == null) RecheckCoupon();
		return error;
	}

	private async Task<string?> WriteCustomerFieldAsync(PosTicketCustomer? c, bool cleared, CancellationToken ct)
	{
		var t = T;
		var target = t.TargetOrder;
		if (target == null)
		{
			SetTaking(x => x with { Customer = c, CustomerCleared = false });
			ScheduleDraftSave();
			return null;
		}
		var fields = PosCustomer.OrderField(c, cleared, t.OrderType);
		// A null field set means no patch is sent, and the change stays local.
		if (fields == null)
		{
			SetTaking(x => x with { Customer = c, CustomerCleared = cleared });
			return null;
		}
		var loc = t.Location;
		if (loc == null || t.Submitting) return Texts.FlashActionFailed;

		var ok = false;
		string? error = null;
		try
		{
			var result = await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId,
				new JsonObject { ["customer"] = fields, ["updatedAt"] = NowIso() }, ct);
			ok = result.Success;
			if (!ok) error = SyncErrorText(result.Error);
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "ticket customer patch failed"); }
		if (!ok) return Texts.FlashActionFailed + (error != null ? ": " + error : "");
		// The change is applied only if the ticket still targets the same order, so switching
		// orders during the await is not overwritten.
		SetTaking(x => x.TargetOrder?.OrderId != target.OrderId ? x : x with { Customer = c, CustomerCleared = cleared });
		return null;
	}
}
