namespace Garvora.Tsd.Stocktake;

/// <summary>One scanned line of a count. A known product carries <see cref="ProductId"/>; the terminal's cell is <see cref="Cell"/>. A scan that carried a layout row carries <see cref="Zone"/>. A scan whose text could not be resolved carries its raw text on <see cref="UnknownCode"/>.</summary>
public sealed partial record StEvent(
    string OpId,
    string ProductId,
    string? UnknownCode = null,
    string? Cell = null,
    string? Zone = null,
    string At = "",
    double? Set = null,
    double? Add = null,
    string? BaseRev = null,
    string? Sub = null,
    bool Pending = false);
