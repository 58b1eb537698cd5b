namespace Garvora.Pos.Money;

/// <summary>
/// POS Ödeme "ekstraları": custom tender, yabancı para (Fx) ve bağış (Donation) satırları.
/// Hiçbiri verilmezse eski davranış (Method-string-tabanlı price) korunur.
/// </summary>
/// <param name="Custom">Opsiyonel kayıtlı/snapshot custom tender.</param>
/// <param name="Fx">Opsiyonel yabancı para (FX) satırı.</param>
/// <param name="Donation">Opsiyonel bağış satırı; yalnız Amount > 0 ise hesaba katılır.</param>
public sealed record PosPayExtras(PosCustomTenderRef? Custom = null, ForeignCashLine? Fx = null, DonationLine? Donation = null)
{
    /// <summary>Hiç ekstra yoksa (Custom/Fx null, bağış yok ya da Amount &lt;= 0) true.</summary>
    public bool IsEmpty => Custom is null && Fx is null && Donation is not { Amount: > 0 };

    /// <summary>Custom verildiğinde ödeme satırı Method="card" olarak fiyatlandırılır; aksi halde gelen method aynen döner.</summary>
    public static string? PriceMethod(string? method, PosPayExtras? x)
        => x?.Custom is not null ? "card" : method;

    /// <summary>
    /// Returns the donation only when its amount is positive. Null extras, no donation, or an
    /// amount of zero or below all give 0, the same rule IsEmpty uses.
    /// </summary>
    public static double DonationOf(PosPayExtras? x)
    {
        var d = x?.Donation;
        // For example, Amount 12.5 gives 12.5 and Amount -3 gives 0.
        return d is not null && d.Amount > 0 ? d.Amount : 0;
    }
}
