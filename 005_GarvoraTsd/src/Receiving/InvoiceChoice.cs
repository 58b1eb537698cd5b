namespace Garvora.Tsd.Receiving
{
    /// <summary>
    /// The operator's per-line choice when a blocked invoice needs review:
    /// which candidate product the line is taken for and how much.
    /// </summary>
    public sealed record InvoiceChoice(string? ProductId, double Qty);
}
