using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Menu;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.Signals;

namespace Garvora.Business.Shop;

/// <summary>The POS catalogue: the active products plus the PLU → product id barcode index read from the products
/// document.</summary>
public static class ShopCatalog
{
    /// <summary>Flattens the categories into tiles, keeping only the active dishes; a missing price counts as 0.</summary>
    public static IReadOnlyList<ShopItem> ItemsOf(IEnumerable<CategorySummary> categories) =>
        categories
            .SelectMany(c =>
                c.Items
                    .Where(i => i.Status == "active")
                    .Select(i => new ShopItem(i.Id, i.Name, i.Price.GetValueOrDefault()))
            )
            .ToList();

    /// <summary>Loads the categories and emits their active dishes as tiles on every snapshot.</summary>
    public static Task LoadItemsAsync(
        MenuRepository menu,
        Action<IReadOnlyList<ShopItem>> emit,
        CancellationToken ct = default
    ) =>
        menu.LoadCategoriesAsync(
            snap =>
                emit(
                    ItemsOf(snap.Value)
                ),
            ct
        );

    /// <summary>Reads the PLU → product id index off the merchant products document.</summary>
    public static async Task LoadBarcodeIndexAsync(
        BusinessEnv env,
        Action<IReadOnlyDictionary<string, string>> emit,
        CancellationToken ct = default
    )
    {
        var owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        await env.ReadSwrAsync(
                MenuRepository.ProductsKey(owner),
                PosBarcode.ParseBarcodeIndex,
                snap =>
                    emit(
                        snap.Value
                    ),
                ct
            )
            .ConfigureAwait(false);
    }
}

/// <summary>
/// The terminal's register half: cart, order submission and barcode-scan routing over PosBarcode; weighted codes are
/// refused and unknown codes reported.
/// </summary>
public sealed class ShopController
{
    private OrderActionsRepository _actions;
    private Func<Action<IReadOnlyDictionary<string, string>>, CancellationToken, Task> _loadBarcodeIndex;
    private Func<Action<IReadOnlyList<ShopItem>>, CancellationToken, Task> _loadItems;
    private Func<string> _locale;
    private TimeProvider? _clock;
    private readonly object _lock = new object();
    private ShopUi _ui = new ShopUi();
    private IReadOnlyDictionary<string, string> _barcodeIndex =
        new Dictionary<string, string>();
    private IReadOnlyDictionary<string, ShopItem> _itemsById = new Dictionary<
        string,
        ShopItem
    >();

    public ShopController(
        OrderActionsRepository actions,
        Func<Action<IReadOnlyDictionary<string, string>>, CancellationToken, Task> loadBarcodeIndex,
        Func<Action<IReadOnlyList<ShopItem>>, CancellationToken, Task> loadItems,
        Func<string> locale,
        TimeProvider? clock = null
    )
    {
        _actions = actions;
        _loadBarcodeIndex = loadBarcodeIndex;
        _loadItems = loadItems;
        _locale = locale;
        _clock = clock;
    }

    public ShopUi Ui
    {
        get
        {
            lock (_lock)
                return _ui;
        }
    }

    public event Action<ShopUi>? Changed;

    private void Update(Func<ShopUi, ShopUi> f)
    {
        ShopUi current;
        // The new state is computed and stored under the lock, but Changed fires outside it so
        // handlers may read Ui or call back without deadlocking.
        lock (_lock)
            current = _ui = f(_ui);
        // Handlers may receive states out of order when updates race, since each invokes with its
        // own snapshot after releasing the lock.
        Changed?.Invoke(current);
    }

    /// <summary>Sets the location and domain, then loads the tiles and the barcode index side by side; a failed load
    /// is swallowed, a cancellation escapes.</summary>
    public async Task StartAsync(
        string locationId,
        string domain,
        CancellationToken ct = default
    )
    {
        Update(u => u with { LocationId = locationId, Domain = domain });
        // Both loads start before either is awaited so they run concurrently; Safe keeps one
        // failure from abandoning the other.
        var items = Safe(
        _loadItems(list =>
        {
            // The index is rebuilt on every snapshot; with duplicate ids the last tile wins, so
            // scans resolve to the most recent entry.
            lock (_lock)
                _itemsById = list.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.Last());
            Update(u => u with { Tiles = list });
        }, ct));
        // The barcode map replaces the previous one wholesale; a scan sees either the old map or
        // the new one, never a mix.
        var barcodes = Safe(_loadBarcodeIndex(map =>
        {
            lock (_lock)
                _barcodeIndex = map;
        }, ct));
        await Task.WhenAll(items, barcodes).ConfigureAwait(false);
    }

    private static async Task Safe(Task t)
    {
        try
        {
            await t.ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
        }
    }

    private void AddToCart(ShopItem item) =>
        Update(u =>
        {
            var lines = u.Lines.ToList();
            var i = lines.FindIndex(l => l.ItemId == item.Id);
            if (i >= 0)
                lines[i] = lines[i] with { Qty = lines[i].Qty + 1 };
            else
                lines.Add(new CartLine(item.Id, item.Name, item.Price, 1));
            return u with { Lines = lines };
        });

    /// <summary>Adds one of a tile — the touch path, the same cart mutation the scan path uses.</summary>
    public void AddTile(ShopItem item) => AddToCart(item);

    public void ChangeQty(string itemId, int delta) =>
        Update(u => u with
        {
            Lines = u.Lines.Select(l =>
                                l.ItemId == itemId ? (l.Qty + delta > 0 ? l with { Qty = l.Qty + delta } : null) : l
                           )
                           .OfType<CartLine>()
                           .ToList(),
        });

    public void RemoveLine(string itemId) =>
        Update(u => u with { Lines = u.Lines.Where(l => l.ItemId != itemId).ToList() });

    public void Clear() => Update(u => u with { Lines = [] });

    /// <summary>A scanner code: lookup then add to cart, or a typed outcome the screen copies.</summary>
    public ScanOutcome OnScan(string code)
    {
        var c = code.Trim();
        // Weighed-item codes are refused before the lookup, so a weighed code is never added even
        // if it appears in the index.
        if (PosBarcode.IsWeightedEan13(c))
            return ScanOutcome.Weighted.Instance;
        ShopItem? hit = null;
        lock (_lock)
        {
            // A hit needs both the PLU mapping and an active tile with that id; a code mapping to
            // an inactive or unloaded item is reported as not found.
            if (_barcodeIndex.TryGetValue(c, out var id) && _itemsById.TryGetValue(id, out var it))
                hit = it;
        }
        if (hit is null)
            return new ScanOutcome.NotFound(c);
        AddToCart(hit);
        return new ScanOutcome.Added(hit.Name);
    }

    /// <summary>Sets Submitting around the submit and takes the submitted lines out of the cart on success; the result is copied by the screen.</summary>
    public async Task<SignalResult?> CheckoutAsync(
        string paymentMethod,
        CancellationToken ct = default
    )
    {
        // The cart is snapshotted here; on success only the submitted quantities leave the cart,
        // so lines added during the await stay.
        var u = Ui;
        // Returns null without submitting on an empty cart, before StartAsync has set a domain, or
        // while a submit is in flight.
        if (u.Lines.Count == 0 || u.Domain.Length == 0 || u.Submitting)
            return null;
        Update(u2 => u2 with { Submitting = true });
        // A fresh 12-character id per attempt, so a retry after failure creates a distinct order.
        var orderId = SignalFile.RandomBase36(12);
        SignalResult? result;
        try
        {
            result = await _actions.CreateOrderAsync(
                    u.Domain,
                    orderId,
                    OrderBody(orderId, u.Lines, paymentMethod, Wire.IsoNow(_clock), _locale()),
                    u.LocationId.Length > 0 ? u.LocationId : null,
                    ct
                )
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Update(u2 => u2 with { Submitting = false });
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // A thrown failure becomes an unsuccessful result carrying the message, so Submitting
            // is always reset; a cancellation resets Submitting and then escapes.
            result = new SignalResult(false, "failed", null, ex.Message, null);
        }
        Update(u2 => u2 with
        {
            Submitting = false,
            Lines = result is { Success: true }
                ? [.. u2.Lines.Select(l => l with { Qty = l.Qty - u.Lines.Where(s => s.ItemId == l.ItemId).Sum(s => s.Qty) }).Where(l => l.Qty > 0)]
                : u2.Lines,
        });
        return result;
    }

    /// <summary>The order body sent with the create-order call: one wire line per cart line, placed now as a new
    /// pickup order from the POS.</summary>
    public static JsonObject OrderBody(
        string orderId,
        IReadOnlyList<CartLine> lines,
        string paymentMethod,
        string nowIso,
        string interfaceLanguage
    ) =>
        new JsonObject
        {
            ["orderId"] = orderId,
            ["items"] = Wire.ArrOf(
                lines,
                l =>
                    new JsonObject
                    {
                        ["lineId"] = SignalFile.RandomBase36(5),
                        ["itemId"] = l.ItemId,
                        ["itemName"] = l.Name,
                        ["quantity"] = l.Qty,
                        ["itemPrice"] = l.UnitPrice,
                        ["totalPrice"] = l.LineTotal,
                        ["workflowStatus"] = "new",
                    }
            ),
            ["createdAt"] = nowIso,
            ["updatedAt"] = nowIso,
            ["placedAt"] = nowIso,
            ["status"] = "new",
            ["orderType"] = "pickup",
            ["interfaceLanguage"] = interfaceLanguage,
            ["createdVia"] = "pos",
            ["paymentMethod"] = paymentMethod,
        };
}

/// <summary>One sellable tile: the item identity, its name and its unit price.</summary>
public sealed record ShopItem(string Id, string Name, double Price);

/// <summary>One cart line: the item identity, the unit price and the quantity chosen for it, with its line total.</summary>
public sealed record CartLine(string ItemId, string Name, double UnitPrice, int Qty)
{
    /// <summary>
    /// Computed in double; for example 3 at 0.1 yields 0.30000000000000004, not exactly 0.3.
    /// </summary>
    public double LineTotal => UnitPrice * Qty;
}
