namespace Garvora.Pos.Taking;

/// <summary>Holder for the ticket's optional customer link. Digits is
/// the phone reduced to its digits.</summary>
public sealed record PosTicketCustomer(string Phone, string? Name = null)
{
    /// <summary>
    /// Computed on each read and left out of record equality, so equality compares Phone as typed,
    /// not these digits.
    /// </summary>
    public string Digits => PosCustomer.Digits(Phone);
}
