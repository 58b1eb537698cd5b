using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using static System.Text.Json.JsonValueKind;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>Unknown-barcode handling: refuses codes that can never be bound, offers
/// "sell by price", or quick-adds a new product item and binds the code.</summary>
public static class PosBarcodeUnknown
{
    /// <summary>The <c>items.replace</c> kind opening the catalog for editing.</summary>
    public const string RiskCatalogItemCreate = "catalog_item_create";

    /// <summary>
    /// The index equals the digit value, which both Base36 and the random suffix rely on.
    /// </summary>
    private const string Alpha36 = "0123456789abcdefghijklmnopqrstuvwxyz";

    /// <summary>GS1 mark-shaped codes (`01`+14 + `21`): marking codes never bind.</summary>
    private static readonly System.Text.RegularExpressions.Regex Gs1Mark =
        new("^01\\d{14}21", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Tokens the server accepts for a bindable code: 4-64, no whitespace /
    /// control / group separators; a weight EAN-13 or RU marking code refuses with a
    /// named reason.</summary>
    public static string? CodeRefusal(string raw, bool ruMarking = false)
    {
        var b = (raw ?? "").Trim();
        // The length and whitespace test runs on the trimmed code, but the group-separator test
        // runs on the raw input. A code containing the GS control character is reported as a mark,
        // not as invalid. Null input becomes empty, so it is refused as invalid.
        if (b.Length is < 4 or > 64 ||
            b.Any(c => char.IsWhiteSpace(c) || c < ' ')) return (raw ?? "").Contains('\u001d')
                ? Refusals.Mark
                : Refusals.Invalid;
        // Weight EAN-13 is tested before the mark patterns, so a code matching both is reported as
        // weight.
        if (WeightBarcode.IsWeightedEan13(b)) return Refusals.WeightEan;
        // A RU marking code: the server refuses to bind it, so the surface refuses
        // before the gate screen — a named reason, identical to the GS1 mark.
        return Gs1Mark.IsMatch(b) || (ruMarking && RuMarking.LooksLikeMarkingCode(b))
            ? Refusals.Mark
            : null;
    }

    /// <summary>"Sell by price" verdict: a bindable code only -> the free-price verdict;
    /// otherwise the code refusal.</summary>
    public static FreePriceVerdict EvaluateSellByPrice(
        PosFreePriceSettings s, FreePriceOperator op, FreePriceOrderState order,
        string? country, JsonObject? pointTax, OpenAmountInput input, string code, bool ruMarking = false)
    {
        // Nothing is evaluated for a refused code. An accepted code is passed on trimmed.
        var refusal = CodeRefusal(code, ruMarking);
        return refusal != null
            ? FreePriceVerdict.Refused(refusal)
            : PosFreePrice.EvaluateOpenAmountAdd(s, op, order, country, pointTax, input, code.Trim());
    }

    /// <summary>The refusal reason when quick-add cannot proceed (null when it can) —
    /// the surface shows it instead of a doomed POST. <paramref name="online"/>: the last
    /// remote state; <paramref name="catalogEdit"/>: <c>items.replace</c> present.</summary>
    public static string? NewItemRefusal(
        bool online, bool catalogEdit, string? codeOwner, string code, string name, double price, bool ruMarking = false)
    {
        var refusal = CodeRefusal(code, ruMarking);
        // The order of these checks decides which single reason the surface shows. A bad code wins
        // over offline, offline wins over permission, and so on.
        if (refusal != null) return refusal;        // invalid / mark — never offer
        if (!online) return Refusals.Offline;
        if (!catalogEdit) return Refusals.CatalogDenied;
        if (!string.IsNullOrWhiteSpace(codeOwner)) return Refusals.Taken;
        if (string.IsNullOrWhiteSpace(name) || !PosFreePrice.AmountValid(price))
            return Refusals.AmountInvalid;
        return null;
    }

    /// <summary>A pre-flight refusal -> the stable outcome the surface displays.</summary>
    public static BarcodeNewItemOutcome.Refused RefusalOutcome(string refusal) => refusal switch
    {
        Refusals.Offline => new BarcodeNewItemOutcome.Refused("offline"),
        Refusals.CatalogDenied => new BarcodeNewItemOutcome.Refused("denied"),
        Refusals.Taken => new BarcodeNewItemOutcome.Refused("taken"),
        Refusals.AmountInvalid => new BarcodeNewItemOutcome.Refused("invalid"),
        _ => new BarcodeNewItemOutcome.Refused("code"),
    };

    // ---------------------------------------------------------------- opId

    private static readonly System.Text.RegularExpressions.Regex OpIdRe =
        new(@"^[0-9A-Za-z-]{8,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary><c>"pos-" + base36(now) + "-" + 8 base36 chars</c> — inside the server's
    /// 8..64 contract.</summary>
    public static string NewOpId(long nowMs, Random? rnd = null)
    {
        var r = rnd ?? Random.Shared;
        var chars = new char[8];
        for (var i = 0; i < chars.Length; i++) chars[i] = Alpha36[r.Next(36)];
        // For nowMs = 1000 the base36 part is "rs", giving "pos-rs-" plus 8 characters. The
        // shortest result is 14 characters ("pos-0-…") and the longest is 26, both within the
        // 8..64 that OpIdValid accepts.
        return "pos-" + Base36(nowMs) + "-" + new string(chars);
    }

    /// <summary>The manual key-in bound (8-64 token chars; a too-short opId breaks the
    /// idempotency contract).</summary>
    public static bool OpIdValid(string opId) => opId != null && OpIdRe.IsMatch(opId);

    private static string Base36(long v)
    {
        // Zero and negative timestamps collapse to "0", so no minus sign enters the opId.
        if (v <= 0) return "0";
        var stack = new Stack<char>();
        // Digits are produced least significant first. The stack returns them most significant
        // first, e.g. 1000 = 27·36 + 28 → 'r','s'.
        for (; v > 0; v /= 36) stack.Push(Alpha36[(int)(v % 36)]);
        return new string(stack.ToArray());
    }

    // ------------------------------------------------------ vertical defaults

    /// <summary>itemType by vertical: no vertical or a food-service vertical -> null (no
    /// itemType sent); retail/ecommerce/pickup_point -> "product"; anything else ->
    /// "service".</summary>
    public static string? ItemTypeOf(string? businessType) => PosVerticalDefaults.Normalize(businessType) switch
    {
        null or "restaurant" or "cafe" or "bar" or "fastfood" or "canteen" => null,
        "retail" or "ecommerce" or "pickup_point" => "product",
        _ => "service",
    };

    /// <summary>A vat token -> the chip label ("none" -> the localized <c>NoVat</c>).</summary>
    public static string VatLabel(string token, PosBarcodeUnknownTexts t)
        => token == "none" ? t.NoVat : token.Replace("vat", "", StringComparison.Ordinal) + "%";

    /// <summary>The ready RU VAT chips offered on the new-item form.</summary>
    public static readonly IReadOnlyList<string> RuVatTokens =
        ["vat22", "vat10", "vat5", "vat7", "vat0", "none"];

    // ------------------------------------------------------------- body / parse

    /// <summary>The create request body; no <c>customItem</c> flag is sent on this path
    /// (it marks a pending item for cashier matching).</summary>
    public static JsonObject CreateBody(string ownerId, string locationId, string code, string name,
        double price, string? categoryId, string? vat, string? taxClass, string? itemType, string opId,
        string? ticket)
    {
        var body = new JsonObject
        {
            ["userId"] = ownerId,
            ["action"] = "create",
            ["locationId"] = locationId,
            ["code"] = code.Trim(),
            ["name"] = name.Trim(),
            ["price"] = PosFreePrice.Round2(price),
        };
        if (!string.IsNullOrWhiteSpace(categoryId)) body["categoryId"] = categoryId;
        // The tax object is sent only when at least one of its fields is non-blank, never empty.
        if (!string.IsNullOrWhiteSpace(vat) || !string.IsNullOrWhiteSpace(taxClass))
        {
            var tax = new JsonObject();
            // taxClass BEFORE vat inside the block when set.
            if (!string.IsNullOrWhiteSpace(taxClass)) tax["taxClass"] = taxClass;
            if (!string.IsNullOrWhiteSpace(vat)) tax["vat"] = vat;
            body["tax"] = tax;
        }
        // Any other value, including the null that ItemTypeOf returns for food-service verticals,
        // omits itemType.
        if (itemType is "product" or "service") body["itemType"] = itemType;
        body["opId"] = opId;
        if (!string.IsNullOrWhiteSpace(ticket)) body["operatorTicket"] = ticket;
        return body;
    }

    /// <summary>The server answer -> the stable outcome:
    /// created / barcode_taken / pin_* / 403 / not_bindable / validation(+field) / other.</summary>
    public static BarcodeNewItemOutcome ParseResponse(int status, JsonObject? body)
    {
        if (status is >= 200 and < 300)
        {
            // A 2xx without ok=true, an item object, a non-empty id, a string name and a numeric
            // price is reported as "failed".
            if (body?["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var okTrue) && okTrue &&
                body["item"] is JsonObject item &&
                MoneyApi.Content(item["id"]) is { Length: > 0 } id &&
                item["name"] is JsonValue nv && nv.TryGetValue<string>(out var name) &&
                PosFreePrice.Num(item["price"]) is { } price)
            {
                var barcodes = (item["barcodes"] as JsonArray ?? [])
                    .Select(MoneyApi.Content).OfType<string>().ToList();
                var itemType = MoneyApi.Content(item["itemType"]) is "product" or "service"
                    ? MoneyApi.Content(item["itemType"])
                    : null;
                // A missing or non-boolean "indexed" counts as true. Only an explicit false yields
                // false.
                var indexed = !(body["indexed"] is JsonValue iv && iv.TryGetValue<bool>(out var indexedV)) || indexedV;
                return new BarcodeNewItemOutcome.Created(
                    new BarcodeNewItem(id, name, price, MoneyApi.Content(item["categoryId"]) ?? "",
                        barcodes, itemType),
                    indexed);
            }
            return new BarcodeNewItemOutcome.Refused("failed");
        }
        var error = body == null ? null : MoneyApi.Content(body["error"]);
        if (error == "barcode_taken")
        {
            // The race winner: the code is already bound elsewhere — surface the same
            // refusal the dialog already shows + the owner's name when the server returns
            // it (no name = neutral wording).
            var name = body == null ? null : MoneyApi.Content(body["ownerName"]);
            return new BarcodeNewItemOutcome.Refused(
                "taken", body == null ? null : MoneyApi.Content(body["ownerItemId"]),
                !string.IsNullOrWhiteSpace(name) ? name : null);
        }
        // The unified verifier answers pin_* — no special wording, the surface falls back.
        if (error is "pin_required" or "pin_rejected" or "pin_no_right") return new BarcodeNewItemOutcome.Refused("pin");
        // This runs after the pin_* check, so a 403 that carries a pin error maps to "pin", not
        // "denied".
        if (status == 403) return new BarcodeNewItemOutcome.Refused("denied"); // failClosed (off)
        if (error == "not_bindable") return new BarcodeNewItemOutcome.Refused("code");
        if (error == "validation")
        {
            var field = body == null ? null : MoneyApi.Content(body["field"]);
            // A categoryId validation error gets its own outcome. Any other field, or none, is
            // carried on the "invalid" outcome.
            return field == "categoryId"
                ? new BarcodeNewItemOutcome.Refused("category")
                : new BarcodeNewItemOutcome.Refused("invalid", null, null, field);
        }
        return new BarcodeNewItemOutcome.Refused("failed");
    }

    /// <summary>Effects once the POST succeeded, one batch: the created item as a
    /// one-line ticket + the <c>items.replace(create)</c> event (the local catalog
    /// mutation) + the barcode bind event.</summary>
    public static (JsonObject Ticket, IReadOnlyList<RiskEvent> Events) Effects(
        string name, double price, string code)
        => (new JsonObject
            {
                ["itemName"] = name,
                ["itemPrice"] = price,
                ["quantity"] = 1,
                ["totalPrice"] = price,
            },
            [new RiskEvent(RiskCatalogItemCreate, price, name + " · " + code),
             new RiskEvent("barcode_bind", 0, "+" + code + " → " + name)]);

    /// <summary>The price field (pos-free-price ParseAmount: "100,,5abc" -> 100.5).</summary>
    public static double ParsePrice(string text) => PosFreePrice.ParseAmount(text);

    /// <summary>One mutation's journal intent (neutral fields).</summary>
    public sealed record RiskEvent(string Type, double Amount, string Detail);

    /// <summary>
    /// RefusalOutcome maps Invalid, WeightEan, Mark and any unlisted string to "code".
    /// </summary>
    public static class Refusals
    {
        public const string Invalid = "barcode.invalid";
        public const string WeightEan = "barcode.weight_ean";
        public const string Mark = "barcode.mark";
        public const string Taken = "barcode.taken";
        public const string Offline = "barcode.offline";
        public const string CatalogDenied = "catalog.denied";
        public const string AmountInvalid = "amount.invalid";
    }
}

/// <summary>POST /admin/tsd/catalog/item-barcode: server answers map through
/// <see cref="PosBarcodeUnknown.ParseResponse"/>, transport failures to "offline".</summary>
public sealed class PosBarcodeNewItemClient
{
    private readonly MoneyPost post;

    public PosBarcodeNewItemClient(MoneyPost post) => this.post = post;

    public async Task<BarcodeNewItemOutcome> CreateAsync(
        JsonObject body, CancellationToken ct = default)
    {
        // When the write gate refuses, no request is sent and the outcome is "failed".
        if (Design.Session.PosWriteGate.Current.Refuses(
                Design.Session.PosWritePoint.SettingsFile, nameof(CreateAsync)))
            return new BarcodeNewItemOutcome.Refused("failed");
        try
        {
            var result = await post("/admin/tsd/catalog/item-barcode", body, ct).ConfigureAwait(false);
            // A completed POST is always treated as status 200.
            return PosBarcodeUnknown.ParseResponse(200, result);
        }
        catch (StaffApiException e) when (e.Status > 0)
        {
            // A positive status means the server answered, so its error body is parsed like any
            // other answer.
            return PosBarcodeUnknown.ParseResponse(e.Status, e.Body);   // the server's answer
        }
        catch (Exception e) when (e is (StaffApiException or HttpRequestException or TaskCanceledException)
                                  && !ct.IsCancellationRequested)
        {
            // Caller cancellation is excluded by the filter and propagates. A timeout
            // cancellation, or a StaffApiException with no status, counts as offline.
            return new BarcodeNewItemOutcome.Refused("offline");        // network / DNS / TLS
        }
    }
}

/// <summary>Optimistic menu update until the next scheduled refresh: the new item appears
/// + is sellable with no reload, into its declared category (else Uncategorized). An
/// already-present id is replaced, not duplicated.</summary>
public static class PosBarcodeUnknownMenu
{
    public static CdnMenu WithItem(CdnMenu menu, BarcodeNewItem created, string? categoryId)
    {
        var item = new CdnMenuItem
        {
            Id = created.Id,
            Name = created.Name,
            Price = created.Price,
            Status = "active",
            ItemType = created.ItemType,
        };
        // The categoryId from the server takes precedence. The requested one is used only when the
        // server's is blank.
        var cat = string.IsNullOrWhiteSpace(created.CategoryId) ? categoryId : created.CategoryId;
        // An id not found among the categories leaves home null, so the item lands in
        // Uncategorized.
        var home = cat is { Length: > 0 } ? menu.Categories.FirstOrDefault(c => c.Id == cat) : null;

        List<CdnMenuItem> Without(IEnumerable<CdnMenuItem> items)
            => items.Where(i => i.Id != created.Id).ToList();

        List<CdnMenuItem> WithAdded(IEnumerable<CdnMenuItem> items)
        {
            var list = Without(items);
            list.Add(item);
            return list;
        }

        // The id is removed from every category and from Uncategorized, then added to home only. A
        // re-created id therefore moves rather than duplicates. Every item list is rebuilt, not
        // mutated.
        return menu with
        {
            Categories = menu.Categories
                .Select(c => c with { Items = ReferenceEquals(c, home) ? WithAdded(c.Items) : Without(c.Items) })
                .ToList(),
            Uncategorized = home is null ? WithAdded(menu.Uncategorized) : Without(menu.Uncategorized),
        };
    }
}
