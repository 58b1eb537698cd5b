/*
 * Builds the point-of-sale shop screen. ShopCatalog turns menu categories into sellable items and
 * loads a map from barcode to item id. ShopController keeps the cart and submits it as an order.
 * StartAsync runs both loaders, which arrive as delegates, and stores the item map and barcode
 * index under one lock, so a scan resolves only after both have delivered. Every cart change goes
 * through Update, which swaps in a new ShopUi record and raises Changed; checkout marks the UI as
 * submitting, sends the order, and on success subtracts only the quantities that were sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;
using Garvora.Business.Menu;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Support;
using Garvora.Orders.Signals;

namespace Garvora.Business.Shop
{
    public sealed record ShopItem(string Id, string Name, double Price);

    /// <summary>
    /// ItemsOf keeps only items whose Status is exactly "active", turns a missing price into 0 and
    /// keeps category order, then item order within each category.
    /// </summary>
    public static class ShopCatalog
    {
        /// <summary>Active items in display order.</summary>
        public static IReadOnlyList<ShopItem> ItemsOf(IEnumerable<CategorySummary> categories)
            => categories
                .SelectMany(c => c.Items.Where(i => i.Status == "active").Select(i => new ShopItem(i.Id, i.Name, i.Price ?? 0)))
                .ToList();

        /// <summary>
        /// Each snapshot the menu repository delivers is converted and handed to emit, so emit runs
        /// once per snapshot rather than once per call.
        /// </summary>
        public static Task LoadItemsAsync(MenuRepository menu, Action<IReadOnlyList<ShopItem>> emit, CancellationToken ct = default)
            => menu.LoadCategoriesAsync(snap => emit(ItemsOf(snap.Value)), ct);

        public static async Task LoadBarcodeIndexAsync(BusinessEnv env, Action<IReadOnlyDictionary<string, string>> emit, CancellationToken ct = default)
        {
            // The owner id is resolved first because the products storage key is derived from it.
            string ownerId = await env.OwnerIdAsync(ct).ConfigureAwait(false);
            // PosBarcode.ParseBarcodeIndex turns the stored product data into a barcode-to-item-id
            // map, and each snapshot's value goes straight to emit.
            await env.ReadSwrAsync<IReadOnlyDictionary<string, string>>(
                    MenuRepository.ProductsKey(ownerId), PosBarcode.ParseBarcodeIndex, snap => emit(snap.Value), ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Cart, barcode scan and order signal.</summary>
    public sealed class ShopController
    {
        private readonly OrderActionsRepository actions;
        /// <summary>
        /// Both loaders take a callback and a token; StartAsync supplies callbacks that install the
        /// results into this controller.
        /// </summary>
        private readonly Func<Action<IReadOnlyDictionary<string, string>>, CancellationToken, Task> loadBarcodeIndex;
        private readonly Func<Action<IReadOnlyList<ShopItem>>, CancellationToken, Task> loadItems;
        private readonly Func<string> locale;
        /// <summary>
        /// Passed as is to Wire.IsoNow when timestamping an order; it may be null.
        /// </summary>
        private readonly TimeProvider? clock;
        /// <summary>
        /// Guards _ui, _barcodeIndex and _itemsById, which loader callbacks and UI calls can touch
        /// from different threads.
        /// </summary>
        private readonly object _lock = new();
        private ShopUi _ui = new();
        /// <summary>
        /// Both maps start empty, so a scan before loading finishes returns NotFound.
        /// </summary>
        private IReadOnlyDictionary<string, string> _barcodeIndex = new Dictionary<string, string>();
        private IReadOnlyDictionary<string, ShopItem> _itemsById = new Dictionary<string, ShopItem>();

        public ShopUi Ui { get { lock (_lock) return _ui; } }
        /// <summary>
        /// The transform runs inside the lock so two updates cannot overwrite each other, while
        /// Changed is raised after the lock is released, carrying the exact state this call
        /// produced.
        /// </summary>
        private void Update(Func<ShopUi, ShopUi> f) { ShopUi next; lock (_lock) { next = _ui = f(_ui); } Changed?.Invoke(next); }
        public event Action<ShopUi>? Changed;

        public ShopController(
            OrderActionsRepository actions,
            Func<Action<IReadOnlyDictionary<string, string>>, CancellationToken, Task> loadBarcodeIndex,
            Func<Action<IReadOnlyList<ShopItem>>, CancellationToken, Task> loadItems,
            Func<string> locale,
            TimeProvider? clock = null)
        {
            this.actions = actions;
            this.loadBarcodeIndex = loadBarcodeIndex;
            this.loadItems = loadItems;
            this.locale = locale;
            this.clock = clock;
        }

        public async Task StartAsync(string locationId, string domain, CancellationToken ct = default)
        {
            // Location and domain are stored before loading starts, because CheckoutAsync reads
            // them from the UI state.
            Update(u => u with { LocationId = locationId, Domain = domain });
            // Each load is wrapped in Safe, so a failing loader does not stop the other and
            // StartAsync still completes; cancellation is the exception that escapes.
            Task l = Safe(loadItems(list =>
            {
                // Duplicate ids keep the last item in list order, for example two entries with id
                // "A" resolve to the second.
                lock (_lock) _itemsById = list.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.Last());
                Update(u => u with { Tiles = list });
            }, ct)), b = Safe(loadBarcodeIndex(map => { lock (_lock) _barcodeIndex = map; }, ct));
            await Task.WhenAll(l, b).ConfigureAwait(false);
        }

        /// <summary>
        /// Swallows every failure except OperationCanceledException.
        /// </summary>
        private static async Task Safe(Task t) { try { await t.ConfigureAwait(false); } catch (Exception e) when (e is not OperationCanceledException) { } }

        private void AddToCart(ShopItem item) => Update(u =>
        {
            var lines = u.Lines.ToList();
            // Adding the same item twice gives one line with Qty 2, not two lines.
            int i = lines.FindIndex(l => l.ItemId == item.Id);
            if (i >= 0) lines[i] = lines[i] with { Qty = lines[i].Qty + 1 };
            else lines.Add(new CartLine(item.Id, item.Name, item.Price, 1));
            return u with { Lines = lines };
        });

        public void AddTile(ShopItem item) => AddToCart(item);

        /// <summary>
        /// A line whose quantity would drop to zero or below is removed: Qty 1 with delta -1 drops
        /// the line, and an unknown itemId leaves the cart unchanged.
        /// </summary>
        public void ChangeQty(string itemId, int delta) => Update(u =>
            u with { Lines = u.Lines.Select(l => l.ItemId != itemId ? l : (l.Qty + delta > 0 ? l with { Qty = l.Qty + delta } : (CartLine?)null)).OfType<CartLine>().ToList() });

        public void RemoveLine(string itemId) => Update(u => u with { Lines = u.Lines.Where(l => l.ItemId != itemId).ToList() });
        public void Clear() => Update(u => u with { Lines = Array.Empty<CartLine>() });

        public ScanOutcome OnScan(string code)
        {
            // Only surrounding whitespace is trimmed; the result must match an index key exactly.
            string digits = code.Trim();
            // Weighted EAN-13 codes return before any lookup, and nothing is added to the cart.
            if (PosBarcode.IsWeightedEan13(digits)) return ScanOutcome.Weighted.Instance;
            ShopItem? item;
            // Two lookups are needed, barcode to id and then id to item, so a barcode whose id is
            // not among the active items yields NotFound.
            lock (_lock) item = _barcodeIndex.TryGetValue(digits, out string? id) && _itemsById.TryGetValue(id, out ShopItem? it) ? it : null;
            if (item is null) return new ScanOutcome.NotFound(digits);
            AddToCart(item);
            return new ScanOutcome.Added(item.Name);
        }

        /// <summary>Order signal with the cash/card pick as <c>paymentMethod</c>. Null when suppressed.</summary>
        public async Task<SignalResult?> CheckoutAsync(string paymentMethod, CancellationToken ct = default)
        {
            // This snapshot is what gets sent, and later it tells which quantities to subtract.
            ShopUi u = Ui;
            // Returns null for an empty cart, a missing domain, or while a submit is already
            // running.
            if (u.Lines.Count == 0 || u.Domain.Length == 0 || u.Submitting) return null;
            Update(x => x with { Submitting = true });
            // The same 12-character id is the call argument and the body's orderId.
            string orderId = SignalFile.RandomBase36(12);
            SignalResult result;
            try
            {
                // An empty location id is sent as null.
                result = await actions.CreateOrderAsync(
                        u.Domain, orderId, OrderBody(orderId, u.Lines, paymentMethod, Wire.IsoNow(clock), locale()),
                        u.LocationId.Length > 0 ? u.LocationId : null, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Other errors become an unsuccessful result carrying a classification, so callers
                // receive a result instead of an exception.
                result = new SignalResult(false, "failed", null, UserFailures.Classify(e).ToString());
            }
            catch (OperationCanceledException)
            {
                // Cancellation clears Submitting before rethrowing, otherwise further checkouts
                // would be refused.
                Update(x => x with { Submitting = false });
                throw;
            }
            // With 2 of item A submitted and one more added meanwhile, the line holds 3; success
            // leaves 1.
            Update(x =>
            {
                ShopUi next = x with { Submitting = false };
                // The submitted quantities are removed only on success. After a failure, the lines stay for another
                // attempt.
                return next with { Lines = result.Success ? x.Lines.Select(l => l with { Qty = l.Qty - u.Lines.Where(s => s.ItemId == l.ItemId).Sum(s => s.Qty) }).Where(l => l.Qty > 0).ToList() : x.Lines };
            });
            return result;
        }

        public static JsonObject OrderBody(
            string orderId, IReadOnlyList<CartLine> lines, string paymentMethod, string nowIso, string interfaceLanguage)
            => new()
            {
                ["orderId"] = orderId,
                ["items"] = Wire.ArrOf(lines, l => (JsonNode)new JsonObject
                {
                    // Each line gets a fresh 5-character lineId, and created, updated and placed
                    // times all share one nowIso.
                    ["lineId"] = SignalFile.RandomBase36(5), ["itemId"] = l.ItemId, ["itemName"] = l.Name,
                    ["quantity"] = l.Qty, ["itemPrice"] = l.UnitPrice, ["totalPrice"] = l.LineTotal, ["workflowStatus"] = "new",
                }),
                ["createdAt"] = nowIso, ["updatedAt"] = nowIso, ["placedAt"] = nowIso,
                ["status"] = "new", ["orderType"] = "pickup",
                ["interfaceLanguage"] = interfaceLanguage, ["createdVia"] = "pos",
                ["paymentMethod"] = paymentMethod,
            };
    }
}
