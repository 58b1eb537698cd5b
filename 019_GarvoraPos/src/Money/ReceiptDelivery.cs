// ReceiptDelivery — the terminal outcome of the after‑sale receipt‑media
// lifecycle, pure and client‑free.  OFD needs no request: the
// fiscal ticket carries the customer, so `Ofd` is terminal the moment the
// entry is routed through it.  Sent / Failed belong to the paperless media
// path (FiscalMode.Sms · Email); SmsUnavailable is a Garvora fiscal
// pre‑condition, not an FR 303 code.  A gate refusal is NOT an outcome —
// the after‑sale call then returns no delivery at all.


namespace Garvora.Pos.Money;

/// <summary>
/// Closed outcome set. Every after-sale call ends in exactly one of these records, or in null when
/// nothing was attempted.
/// </summary>
public abstract record ReceiptDelivery
{
   /// <summary>
   /// The private constructor lets only the nested records derive, so a switch over Ofd, Sent and
   /// Failed covers every case.
   /// </summary>
   private ReceiptDelivery()
   {
   }

   /// <summary>OFD — the ticket carries the customer; done by design.</summary>
   public sealed record Ofd(string To) : ReceiptDelivery;

   /// <summary>Sent — receipt delivered; To is the MASKED contact (it surfaces on the wire).</summary>
   public sealed record Sent(string To) : ReceiptDelivery;

   /// <summary>Failed — the folded client reason.</summary>
   public sealed record Failed(ReceiptSendError Reason) : ReceiptDelivery;
}
