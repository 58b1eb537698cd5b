using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>
/// Одна позиция фискального чека.
/// <para>
/// Единый тип для позиции, которая уходит в событие <c>core.receipt.create</c>.
/// </para>
/// </summary>
public sealed record ReceiptItemInput(
    string ItemId,
    string Name,
    string Options,
    double Qty,
    double UnitPrice,
    double LineTotal,
    string? LineId = null,
    string? VariantId = null,
    double? MinUnitPrice = null)
{
    /// <summary>Код маркировки позиции (ФФД 1.2).</summary>
    public string? MarkingCode { get; init; }

    /// Алкогольная позиция (ФФД 1.2): <see cref="EgaisItemRequisites"/>.
    public EgaisItemRequisites? Egais { get; init; }

    /// Provider-level pass-through; emitted as <c>providerSub</c> when not blank.
    public string? ProviderSub { get; init; }

    /// S/N or IMEI for <c>core.receipt.create</c> item objects (optional).
    public string? SerialNumber { get; init; }

    /// <c>"serial"</c> (default) or <c>"imei"</c>; emitted only when <see cref="SerialNumber"/> is set.
    public string? SerialKind { get; init; }

    /// ISO-8601 warranty through; optional with <see cref="SerialNumber"/>.
    public string? WarrantyUntil { get; init; }

    /// Seller pass-through; emitted as <c>sellerSub</c> when not blank.
    public string? SellerSub { get; init; }

    /// <summary>
    /// Предмет открытой позиции: если задан, позиция помечается
    /// <c>items[].itemType</c> = <c>"open"</c> и передаётся с произвольными
    /// name/price/qty.
    /// </summary>
    public string? OpenSubject { get; init; }

    /// <summary>
    /// Налоговый профиль открытой позиции; уходит в JSON копией как
    /// <c>taxProfile</c>, только если он не пуст.
    /// </summary>
    public JsonObject? OpenTaxProfile { get; init; }

    /// <summary>
    /// Wire object for this line (<c>itemId</c>, <c>name</c>, <c>options</c>, <c>qty</c>, <c>unitPrice</c>, <c>lineTotal</c>,
    /// optional <c>lineId</c>, <c>variantId</c>, <c>minUnitPrice</c>).
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject o = new();
        if (ItemId is not null)
        {
            o["itemId"] = ItemId;
        }

        // name is always present, and becomes JSON null when Name is null.
        o["name"] = Name;

        if (Options is not null)
        {
            o["options"] = Options;
        }

        o["qty"] = Qty;
        o["unitPrice"] = UnitPrice;
        o["lineTotal"] = LineTotal;

        if (LineId is not null)
        {
            o["lineId"] = LineId;
        }

        if (VariantId is not null)
        {
            o["variantId"] = VariantId;
        }

        if (MinUnitPrice is { } mup)
        {
            o["minUnitPrice"] = mup;
        }

        // Blank pass-through values are dropped, while lineId and variantId above are kept even
        // when empty.
        if (!string.IsNullOrWhiteSpace(ProviderSub))
        {
            o["providerSub"] = ProviderSub;
        }

        // A blank or whitespace-only serial counts as absent, and then serialKind and
        // warrantyUntil are left out too, even when they are set.
        string? sn = SerialNumber?.Trim();
        if (sn is { Length: > 0 })
        {
            o["serialNumber"] = sn;
            // Only the exact, case-sensitive value "imei" is kept; null, "IMEI" or anything else
            // is sent as "serial".
            o["serialKind"] = SerialKind == "imei" ? "imei" : "serial";
            if (!string.IsNullOrWhiteSpace(WarrantyUntil))
            {
                o["warrantyUntil"] = WarrantyUntil;
            }
        }

        if (!string.IsNullOrWhiteSpace(SellerSub))
        {
            o["sellerSub"] = SellerSub;
        }

        if (Receipts.IsOpenSubject(OpenSubject))
        {
            o["itemType"] = "open";
            o["openSubject"] = OpenSubject;
            // taxProfile goes out only with an open item, and an empty profile is skipped.
            if (OpenTaxProfile is { Count: > 0 } tp)
            {
                // A JsonNode can have only one parent, so the profile is copied. Attaching the
                // caller's object directly would fail if it already sits in another tree, and
                // later edits would show up in both places.
                o["taxProfile"] = tp.DeepClone();
            }
        }

        return o;
    }
}

/// <summary>
/// Позиция печатного чека — FiscalItemLine: короткие ключи печатного формата.
/// </summary>
public sealed record FiscalItemLine(string Name, int Price, double Qty = 1, string? SubjectSign = null)
{
    /// <summary>Код маркировки позиции (ФФД 1.2).</summary>
    public string? MarkingCode { get; init; }

    /// <summary>
    /// Признак предмета расчёта (ФФД 1.2); в <see cref="ToJson"/> не выводится.
    /// </summary>
    public string? CapsSubjectSign { get; init; }

    /// Алкогольная позиция (ФФД 1.2): <see cref="EgaisItemRequisites"/>.
    public EgaisItemRequisites? Egais { get; init; }

    /// <summary>Wire object: <c>name</c>, <c>price</c>, optional <c>qty</c>, <c>subjectSign</c>, <c>markingCode</c>, <c>alcCode</c>, <c>egaisMark</c>, <c>ean</c>.</summary>
    public JsonObject ToJson()
    {
        JsonObject o = new()
        {
            ["name"]  = Name,
            ["price"] = Price,
        };
        // qty is left out when it is exactly 1, so a missing qty means one unit. The comparison is
        // exact, so 0.9999 is still written.
        if (Qty != 1)
        {
            o["qty"] = Qty;
        }

        if (SubjectSign is not null)
        {
            o["subjectSign"] = SubjectSign;
        }

        if (!string.IsNullOrEmpty(MarkingCode))
        {
            o["markingCode"] = MarkingCode;
        }

        EgaisItemRequisites? e = Egais;
        if (e is not null)
        {
            // alcCode is written whenever Egais is set, even when it is empty, unlike egaisMark
            // and ean.
            o["alcCode"] = e.AlcCode;
            if (!string.IsNullOrEmpty(e.EgaisMark))
            {
                o["egaisMark"] = e.EgaisMark;
            }

            if (!string.IsNullOrEmpty(e.Ean))
            {
                o["ean"] = e.Ean;
            }
        }

        return o;
    }
}

/// <summary>
/// Реквизиты алкогольной позиции (ЕГАИС).
/// </summary>
public sealed record EgaisItemRequisites(string AlcCode, string? EgaisMark = null, string? Ean = null);
