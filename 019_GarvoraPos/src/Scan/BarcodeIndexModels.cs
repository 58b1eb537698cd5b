using System.Text.Json.Nodes;

namespace Garvora.Pos.Scan;

/// <summary>
/// Элемент каталогового индекса `ScanIndexItemRef` (LegacyBarcodeIndex.swift): id позиции и, при наличии,
/// id варианта.
/// </summary>
public sealed record ScanIndexRef(string ItemId, string? VariantId = null);

/// <summary>Привязка кода `BoundCode` (BarcodeBindings.swift).</summary>
public sealed record BoundCode(string ItemId, bool Bound);
