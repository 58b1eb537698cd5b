/*
 * Describes a catalog item made from a barcode and the result of creating it: either the created
 * item with a flag for whether it was indexed, or a refusal with a reason and, optionally, the
 * owning item, its name and a field.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.Catalog;

public sealed record BarcodeNewItem(string Id, string Name, double Price,
    string CategoryId, IReadOnlyList<string> Barcodes, string? ItemType = null);

public abstract record BarcodeNewItemOutcome
{
    public sealed record Created(BarcodeNewItem Item, bool Indexed) : BarcodeNewItemOutcome;

    public sealed record Refused(string Reason, string? OwnerItemId = null,
        string? OwnerName = null, string? Field = null) : BarcodeNewItemOutcome;

    /// <summary>इनकार का कारण "pin" हो तो PIN चाहिए।</summary>
    public bool NeedsPin => this is Refused { Reason: "pin" };
}
