namespace Garvora.Pos.Taking;

// ─── تتبع الأرقام التسلسلية ───────────────────────────────────────
// 'serial' (أرقام تسلسلية) أو 'imei' (هواتف): النوع، هل الرقم مطلوب، ومدة الضمان بالأشهر.
public sealed record SerialTracking(string Kind, bool Required = false, int? WarrantyMonths = null)
{
    /// <summary>
    /// Exact, case-sensitive match, so "IMEI" or a padded value gives false.
    /// </summary>
    public bool Imei => Kind == "imei";
}

// فحص الرقم
public sealed record SerialCheck(bool Ok, string? Value = null, string? Reason = null);
public sealed record MissingSerial(string LineId, bool Required);

// ─── سطر القسيمة ─────────────────────────────────────────────────
// Idx: مؤشّر السطر داخل إيصاله.
public sealed record SerialReceiptItem(int Idx, string Name, double Qty,
    string? SerialNumber = null, string? SerialKind = null,
    string? WarrantyUntil = null);

/// <summary>
/// On a return, RefIdx keys are Idx values of this receipt's items and its values are Idx values on
/// the receipt named by OriginalReceiptId.
/// </summary>
public sealed record SerialReceipt(
    string? Id, string? Type, int? Number, string IssuedAt,
    IReadOnlyList<SerialReceiptItem> Items,
    string? OriginalReceiptId = null,                  // للمرتجع
    IReadOnlyDictionary<int, int>? RefIdx = null);     // idx(مرتجع) → idx(أصل)

// ─── بيعٌ تسلسليٌّ داخل قسيمة ─────────────────────────────────────
public sealed record SerialSale(SerialReceipt Receipt, SerialReceiptItem Item,
    bool Returned, string? Warranty);
