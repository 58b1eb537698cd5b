/*
 * Builds a purchase-order draft from scanner events, name searches and typed codes, and sends it
 * to the backend or saves it there as a draft. Each change replaces _draft with a new PoDraft and
 * passes through Save, which writes it to the store and calls Render. Render rebuilds the supplier
 * header, the line list and the footer buttons from _draft, _suppliers, _msg and _sending, then
 * refreshes the search results. Scans reach OnScan only while the hub claim taken on Loaded is
 * held; Unloaded releases it. Suppliers are fetched once, only while online, and the result is
 * kept for the life of the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Scan;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Purchase;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.Stocktake;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;

using static Garvora.Tsd.UI.Lookup.LookupUi;

namespace Garvora.Tsd.UI.Purchase;

/// <summary>Purchase order screen: product lookup, qty, note, supplier pick, then send/save draft. Offline: draft saved locally, Send disabled.</summary>
public sealed class PurchaseScreen : UserControl
{
	private readonly TsdOperationContext _ctx;
	private readonly IPoDraftStore _store;
	private readonly IPurchaseBackend _backend;
	private readonly StackPanel _top = new() { Margin = new Thickness(16, 8, 16, 0) };
	private readonly StackPanel _search = new();
	private readonly StackPanel _rows = new() { Margin = new Thickness(16, 0, 16, 0) };
	private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
	private readonly TextBox _code = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
	private readonly TextBox _qty = new() { Text = "1", Width = 110, MinHeight = 48, MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
	private readonly TextBox _note = new() { MinHeight = 40, MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Center };
	private readonly Border _camera = new();
	/// <summary>
	/// Replaced as a whole by Save or SendAsync, never edited in place; each edit builds a new
	/// value with a with expression, Add, Cleared or SetQty.
	/// </summary>
	private PoDraft _draft;
	/// <summary>
	/// Null until the first successful fetch. LoadSuppliersAsync returns early once this is set, so
	/// the list is not fetched again.
	/// </summary>
	private IReadOnlyList<PoSupplier> _suppliers;
	/// <summary>
	/// Last status line and whether it is an error; Add clears it and Render shows it under the
	/// supplier.
	/// </summary>
	private (string Text, bool Bad)? _msg;
	/// <summary>
	/// True while a send is awaited; SendAsync returns early when it is set, and Render disables
	/// clear, draft and send.
	/// </summary>
	private bool _sending;
	/// <summary>
	/// Handle to the scanner-hub claim; Unloaded disposes and nulls it so the next Loaded can claim
	/// again.
	/// </summary>
	private IDisposable _claim;
	/// <summary>
	/// Packed ARGB values passed to Colored for error, success and warning text.
	/// </summary>
	private const uint Danger = 0xFFDC2626u, Success = 0xFF16A34Au, Warning = 0xFFD97706u;

	/// <summary>
	/// Default wiring: drafts are kept in files under the runtime root at tsd/purchase, and the
	/// backend is bound to the user's warehouse.
	/// </summary>
	public PurchaseScreen(TsdOperationContext ctx)
		: this(ctx, new FilePoDraftStore(Path.Combine(ctx.Runtime.Layout.Root, "tsd", "purchase")), new PurchaseApiBackend(ctx.Api, ctx.Who.WarehouseId)) { }

	public PurchaseScreen(TsdOperationContext ctx, IPoDraftStore store, IPurchaseBackend backend)
	{
		_ctx = ctx;
		_store = store;
		_backend = backend;
		// Must run before Build, because Build copies the draft note into _note.
		_draft = store.Load(ctx.Scope);
		IsTabStop = false;
		Content = Build();
		Loaded += async (_, _) =>
		{
			// The ??= keeps a second Loaded without an Unloaded between them from taking a second
			// claim.
			_claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => OnScan(e)));
			ctx.Runtime.Network.Changed += OnNetwork;
			Render();
			await LoadSuppliersAsync();
		};
		// Unsubscribing here stops a detached screen from reacting to scans or network changes.
		Unloaded += (_, _) =>
		{
			_claim?.Dispose();
			_claim = null;
			ctx.Runtime.Network.Changed -= OnNetwork;
		};
	}

	/// <summary>Back online: refresh the supplier list.</summary>
	private void OnNetwork() => LookupUi.Ui(this, async () => { Render(); await LoadSuppliersAsync(); });

	private UIElement Build()
	{
		AutomationProperties.SetAutomationId(_code, "tsd-po-code");
		AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
		_code.ToolTip = TsdShellStrings.ScanHint;
		InputFocus(_code);
		// Enter adds a single name match or submits the text as a manual scan; ordinary typing stays on the list.
		_code.KeyDown += (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; SubmitCode(); };
		// Every keystroke reruns the name search, so the match list tracks the typed text.
		_code.TextChanged += (_, _) => RenderSearch();

		AutomationProperties.SetAutomationId(_qty, "tsd-po-qty");
		AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
		InputFocus(_qty);
		// Rejects typed characters other than digits, comma and period; TakeQty later turns a
		// comma into a period.
		_qty.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(ch => char.IsDigit(ch) || ch is ',' or '.');

		AutomationProperties.SetAutomationId(_note, "tsd-po-note");
		AutomationProperties.SetName(_note, TsdShellStrings.PoNote);
		InputFocus(_note);
		_note.Text = _draft.Note;
		// Each note edit is saved at once. Save writes back into _note only when the text differs,
		// so this handler does not loop.
		_note.TextChanged += (_, _) => Save(_draft with { Note = _note.Text });

		UIElement fields = TsdUx.Split(
			TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.CodeField), _code),
			TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.Quantity), _qty));
		AutomationProperties.SetAutomationId(_search, "tsd-po-search");

		var top = new StackPanel();
		top.Children.Add(_top);
		var entry = new StackPanel { Margin = new Thickness(16, 4, 16, 0) };
		entry.Children.Add(_camera);
		entry.Children.Add(fields);
		entry.Children.Add(_search);
		top.Children.Add(entry);
		top.Children.Add(TsdUx.Divider());
		var bottom = new StackPanel();
		bottom.Children.Add(TsdUx.Divider());
		var note = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.PoNote), _note);
		note.Margin = new Thickness(16, 8, 16, 0);
		bottom.Children.Add(note);
		bottom.Children.Add(_footer);

		var dock = new DockPanel { LastChildFill = true };
		DockPanel.SetDock(top, Dock.Top);
		DockPanel.SetDock(bottom, Dock.Bottom);
		dock.Children.Add(top);
		dock.Children.Add(bottom);
		// Added last, so LastChildFill gives the scrolling line list the space between the top and
		// bottom panels.
		dock.Children.Add(Scroll(_rows));

		var camera = TsdUx.IconButton("", TsdShellStrings.Camera, "tsd-camera-toggle",
			() => _camera.Child = _camera.Child is null ? InlineCamera(_ctx) : null);
		return Scaffold(OpTitle(TsdOperationKind.PurchaseOrder), _ctx.Close, dock, camera);
	}

	private void Render()
	{
		bool online = _ctx.Online();
		_top.Children.Clear();
		if (!online) _top.Children.Add(OfflineChip(TsdShellStrings.Offline));

		PoSupplier sup = Supplier;
		// The label falls back to the stored supplier id while the list is not loaded, then to the
		// pick prompt when no supplier is set.
		var supBtn = TsdUx.Button(sup?.Name ?? _draft.SupplierId ?? TsdShellStrings.PoPickSupplier,
			"tsd-po-supplier", () => _ = PickSupplierAsync());
		supBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
		_top.Children.Add(TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.PoSupplier), supBtn));
		if (sup is not null)
			_top.Children.Add(sup.Auto ? TsdUx.Caption(TsdShellStrings.PoViaEmail) : Colored(TsdShellStrings.PoViaManual, Warning, null, false));
		if (_msg is { } msg)
		{
			var message = Colored(msg.Text, msg.Bad ? Danger : Success, "tsd-po-message", false);
			message.Margin = new Thickness(0, 4, 0, 0);
			_top.Children.Add(message);
		}

		_rows.Children.Clear();
		var title = TsdUx.Text(TsdShellStrings.PoLines(_draft.Lines.Count), "Garvora.Text.Body", null, true, true);
		title.Margin = new Thickness(0, 8, 0, 4);
		_rows.Children.Add(title);
		if (_draft.Lines.Count == 0) _rows.Children.Add(TsdUx.Muted(TsdShellStrings.PoEmpty));
		foreach (PoLine l in _draft.Lines)
		{
			PoLine line = l;
			var stack = new StackPanel();
			stack.Children.Add(TsdUx.Split(TsdUx.Text(l.Name, "Garvora.Text.Body", null, false, true),
				TsdUx.Text(MovesModel.FmtQty(l.Qty) + (l.Unit.Length > 0 ? " " + l.Unit : ""), "Garvora.Text.Body", null, true, true)));
			string stock = StockText(l.ProductId, l.Unit);
			if (stock is not null) stack.Children.Add(TsdUx.Caption(stock));
			var row = TsdUx.CardButton(stack, "tsd-po-line-" + l.ProductId, l.Name, () => _ = EditLineAsync(line));
			row.Margin = new Thickness(0, 2, 0, 2);
			_rows.Children.Add(row);
		}

		_footer.Children.Clear();
		// Clear needs at least one line; save-draft and send also need the device online and
		// _draft.CanSend, and none works during a send.
		var clear = TextButton(TsdShellStrings.PoClear, "tsd-po-clear", () => Save(_draft.Cleared()), _draft.Lines.Count > 0 && !_sending);
		var draft = TsdUx.Button(TsdShellStrings.PoSaveDraft, "tsd-po-draft", () => _ = SendAsync(true), ButtonKind.Normal, online && _draft.CanSend && !_sending);
		draft.Margin = new Thickness(8, 0, 0, 0);
		var send = TsdUx.Button(TsdShellStrings.PoSend, "tsd-po-send", () => _ = SendAsync(false), ButtonKind.Primary, online && _draft.CanSend && !_sending);
		send.Margin = new Thickness(8, 0, 0, 0);
		_footer.Children.Add(clear);
		_footer.Children.Add(draft);
		_footer.Children.Add(send);
		RenderSearch();
	}

	/// <summary>
	/// Null when suppliers are not loaded yet or the draft's id is not in the list.
	/// </summary>
	private PoSupplier Supplier =>
		_suppliers?.FirstOrDefault(s => s.Id == _draft.SupplierId);

	private void RenderSearch()
	{
		_search.Children.Clear();
		foreach (TsdProduct p in Hits(_code.Text, 8))
		{
			var pp = p;
			var panel = new StackPanel();
			panel.Children.Add(TsdUx.Text(p.Name, "Garvora.Text.Body", null, false, true));
			string stock = StockText(p.Id, p.Unit);
			if (stock is not null) panel.Children.Add(TsdUx.Caption(stock));
			// Picking a result adds it with the quantity field's value and empties the code box,
			// which also clears this list.
			var row = TsdUx.CardButton(panel, "tsd-po-search-" + p.Id, p.Name, () => { Add(pp, TakeQty()); _code.Text = ""; });
			row.Margin = new Thickness(0, 2, 0, 2);
			_search.Children.Add(row);
		}
	}

	/// <summary>
	/// Only text that StocktakeSearch.LooksLikeName accepts is searched; up to 50 snapshot matches
	/// are narrowed and ranked down to limit.
	/// </summary>
	private IReadOnlyList<TsdProduct> Hits(string query, int limit)
	{
		if (!StocktakeSearch.LooksLikeName(query)) return Array.Empty<TsdProduct>();
		return StocktakeSearch.ByName(
			 _ctx.Snapshot.SearchByName(_ctx.Scope, query.Trim(), 50),
			 query, limit, p => p.Name, p => p.Id);
	}

	/// <summary>
	/// Returns null when PurchaseText.StockQty gives no text, and callers then leave out the stock
	/// caption.
	/// </summary>
	private string StockText(string productId, string unit)
	{
		string text = PurchaseText.StockQty(_ctx.Snapshot.Stock(_ctx.Scope, productId), unit);
		return text is null ? null : TsdShellStrings.PoStock(text);
	}

	private void SubmitCode()
	{
		string code = _code.Text.Trim();
		// A limit of 2 is enough to tell a single match from several.
		IReadOnlyList<TsdProduct> hits = Hits(code, 2);
		// With two matches nothing happens and the text stays, so the user chooses from the list.
		if (hits.Count == 1) { Add(hits[0], TakeQty()); _code.Text = ""; return; }
		// Text that yields no name match is emptied and handed to the hub as a manual scan.
		if (hits.Count == 0 && code.Length > 0) { _code.Text = ""; _ctx.Hub.SubmitManual(code); }
	}

	private double TakeQty()
	{
		// For example "2,5" becomes 2.5. Empty, unparseable, zero or negative input gives 1.
		double qty = double.TryParse(_qty.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double q) && q > 0 ? q : 1;
		// Reset after every read, so a typed quantity applies to one add only.
		_qty.Text = "1";
		return qty;
	}

	private void Add(TsdProduct p, double qty)
	{
		Save(_draft.Add(p.Id, p.Name, p.Unit, qty));
		_ctx.Feedback(TsdScanEventClass.Ok);
		_msg = null;
		Render();
	}

	private void Save(PoDraft d)
	{
		_draft = d;
		// Persisted on every change, so an unsent order survives leaving the screen.
		_store.Save(_ctx.Scope, d);
		if (_note.Text != d.Note) _note.Text = d.Note;
		Render();
	}

	private void OnScan(ScanEvent e)
	{
		switch (CodeResolver.Resolve(_ctx.Snapshot, _ctx.Scope, e.Classify(_ctx.ClassifyOptions)))
		{
			case CodeMatch.Product m:
				// A quantity carried by the code takes precedence; otherwise the quantity field is
				// read and reset.
				Add(m.Item, m.Qty ?? TakeQty());
				// Returns early because Add already clears the message and renders.
				return;
			case CodeMatch.Ambiguous a:
				_ctx.Feedback(TsdScanEventClass.Warning);
				_msg = (TsdShellStrings.SeveralProducts(string.Join(", ", a.Products.Select(x => x.Name))), true);
				break;
			case CodeMatch.Unknown u:
				_ctx.Feedback(TsdScanEventClass.NotFound);
				_msg = (TsdShellStrings.UnknownCode(u.Code), true);
				break;
			case CodeMatch.Label:
				_ctx.Feedback(TsdScanEventClass.Warning);
				_msg = (TsdShellStrings.NotProductCode, true);
				break;
			default:
				_ctx.Feedback(TsdScanEventClass.Warning);
				_msg = (TsdShellStrings.BadScan, true);
				break;
		}
		Render();
	}

	private async Task LoadSuppliersAsync()
	{
		if (!_ctx.Online() || _suppliers is not null) return;
		// Any result other than Ok leaves _suppliers null, so a later call, such as from OnNetwork
		// or the picker, fetches again.
		if (await _backend.SuppliersAsync() is TsdApiResult<IReadOnlyList<PoSupplier>>.Ok ok) { _suppliers = ok.Value; Render(); }
	}

	private async Task PickSupplierAsync()
	{
		await LoadSuppliersAsync();
		string picked = null;
		GarvoraDialog dialog = null;
		var list = new StackPanel { MinWidth = 300 };
		if (_suppliers is null)
			list.Children.Add(TsdUx.Muted(_ctx.Online() ? "…" : LookupStrings.NeedsNetwork));
		else if (_suppliers.Count == 0)
			list.Children.Add(TsdUx.Muted(TsdShellStrings.PoNoSuppliers));
		else
			foreach (PoSupplier s in _suppliers)
			{
				string id = s.Id;
				var stack = new StackPanel();
				// The fourth argument is true only for the supplier already on the draft.
				stack.Children.Add(TsdUx.Text(s.Name, "Garvora.Text.Body", null, s.Id == _draft.SupplierId, true));
				stack.Children.Add(TsdUx.Caption(s.Auto ? TsdShellStrings.PoViaEmail : TsdShellStrings.PoViaManual));
				// picked is set before the dialog closes; dialog is declared earlier so this
				// lambda can reach it.
				var row = TsdUx.CardButton(stack, "tsd-po-supplier-" + s.Id, s.Name, () => { picked = id; dialog?.RequestClose(true); });
				list.Children.Add(row);
			}
		dialog = new GarvoraDialog { Title = TsdShellStrings.PoSupplier, Content = Scroll(list), ShowSecondary = false, PrimaryText = TsdShellStrings.Back };
		await GarvoraDialogs.ShowAsync(_rows, dialog);
		// Closing with Back leaves picked null, and the draft stays unchanged.
		if (picked is not null) Save(_draft with { SupplierId = picked });
	}

	private async Task EditLineAsync(PoLine line)
	{
		var box = new TextBox { Text = MovesModel.FmtQty(line.Qty), MinHeight = 40, MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
		AutomationProperties.SetAutomationId(box, "tsd-po-line-qty");
		AutomationProperties.SetName(box, TsdShellStrings.Quantity);
		InputFocus(box);
		var stack = new StackPanel { MinWidth = 280 };
		stack.Children.Add(TsdUx.Text(line.Name, "Garvora.Text.Body", null, true, true));
		stack.Children.Add(box);
		bool save = await GarvoraDialogs.ShowAsync(_rows, new GarvoraDialog
		{
			Title = TsdShellStrings.Quantity, Content = stack,
			PrimaryText = StocktakeStrings.Save, SecondaryText = TsdShellStrings.Back,
			PrimaryTestId = "tsd-po-line-save",
		});
		// Runs whatever the dialog outcome, so text-input state is cleared once the dialog is
		// gone.
		_ctx.SetTextInputActive(false);
		if (!save) return;
		// For example "1,5" becomes 1.5; text that cannot be parsed is passed to SetQty as 0.
		double qty = double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double q) ? q : 0;
		Save(_draft.SetQty(line.ProductId, qty));
	}

	private async Task SendAsync(bool asDraft)
	{
		if (!_draft.CanSend || _sending) return;
		_sending = true;
		Render();
		// Captures the draft before the await; scans during the send change _draft but not sent.
		PoDraft sent = _draft;
		// The second argument is true for a real send and false when asking the backend to keep a
		// draft.
		var result = await _backend.SendAsync(sent, !asDraft);
		_sending = false;
		(string code, string text, bool bad) = PurchaseText.Outcome(result, LookupStrings.NeedsNetwork);
		// Maps the outcome code from PurchaseText.Outcome to a message; any code other than the
		// two known ones reads as a failure.
		string message = code switch
		{
			"PoSent" => TsdShellStrings.PoSent(text),
			"PoDrafted" => TsdShellStrings.PoDrafted(text),
			_ => TsdShellStrings.PoFailed(text),
		};
		if (!bad)
		{
			// On success the stored draft is removed and the in-memory one keeps only what was added
			// or changed after the send began. A failure keeps everything, so the order can be retried.
			_store.Clear(_ctx.Scope);
			PoDraft rest = _draft.Cleared();
			foreach (PoLine l in _draft.Lines)
			{
				// For example, 3 were sent and 2 more were scanned during the send, so the current
				// 5 minus 3 leaves 2 on the new draft.
				double extra = l.Qty - sent.Lines.Where(s => s.ProductId == l.ProductId).Sum(s => s.Qty);
				if (extra > 0) rest = rest.Add(l.ProductId, l.Name, l.Unit, extra);
			}
			// A note edited during the send is carried over; otherwise the new draft starts with
			// the note from Cleared.
			if (_draft.Note != sent.Note) rest = rest with { Note = _draft.Note };
			_draft = rest;
			_note.Text = rest.Note ?? "";
			// Saved only when lines remain; otherwise the store stays cleared, even when only the
			// note was edited during the send.
			if (rest.Lines.Count > 0) _store.Save(_ctx.Scope, rest);
			_ctx.Feedback(TsdScanEventClass.Ok);
		}
		else
		{
			_ctx.Feedback(TsdScanEventClass.Warning);
		}
		_msg = (message, bad);
		Render();
	}

	/// <summary>
	/// Reports keyboard focus on a text box to the context, set on focus and cleared on losing it.
	/// </summary>
	private void InputFocus(TextBox box)
	{
		box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
		box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
	}
}
