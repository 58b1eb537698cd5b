// ReceiptSendDelivery — the terminal after‑sale outcome, pure and client‑free:
// OFD needs no receipt request (the fiscal ticket carries the customer);
// Sent / Failed follow the media send; SmsUnavailable is a Garvora fiscal
// pre‑condition, not an FR 303 code — so every outcome is decidable here.

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Money;

public static class ReceiptSendDelivery
{
   /// <summary>Bounded poll for the freshly registered receipt (immediate, then two delayed retries).</summary>
   public const int FindAttempts = 3;

   public static readonly TimeSpan FindDelay = TimeSpan.FromSeconds(1.5);

   /// <summary>The after‑sale lifecycle: contact in → terminal outcome out.</summary>
   public static async Task<ReceiptDelivery?> AfterSaleAsync(ReceiptContact contact, bool ofdDelivered,
      bool smsAvailable, Func<CancellationToken, Task<Receipt?>> findReceipt, ReceiptSendClient client,
      string? lang, Func<TimeSpan, CancellationToken, Task>? delay = null,
      CancellationToken ct = default)
   {
      // A null contact or a gate refusal returns null rather than an outcome. Callers must read
      // null as "no delivery".
      if (contact is null || Pos.Design.Session.PosWriteGate.Current.Refuses(
            Pos.Design.Session.PosWritePoint.Receipt, "AfterSaleAsync"))
         return null;

      string to = ReceiptSendRules.Mask(contact);
      // Checked before the channel so that an OFD sale never reports SmsUnavailable.
      if (ofdDelivered)
         return new ReceiptDelivery.Ofd(to);
      // A null channel means no paperless channel is usable for this contact, so no receipt lookup
      // is attempted.
      if (ReceiptSendRules.AutoCopyChannel(contact, false, smsAvailable) is not { } channel)
         return new ReceiptDelivery.Failed(ReceiptSendError.SmsUnavailable);

      Receipt? found = null;
      // With 3 attempts and a 1.5 s delay, this makes at most three lookups and 3 s of waiting
      // before ReceiptNotFound.
      for (int i = 0; i < FindAttempts && found is null; i++)
      {
         if (i > 0)
            await (delay ?? Task.Delay)(FindDelay, ct).ConfigureAwait(false);
         // Any failure counts as a miss, except cancellation of our own token, which propagates.
         try
         {
            found = await findReceipt(ct).ConfigureAwait(false);
         }
         catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
         {
            found = null;                      // this attempt found nothing → retry
         }
      }
      if (!ReceiptSendRules.Sendable(found))
         return new ReceiptDelivery.Failed(ReceiptSendError.ReceiptNotFound);

      try
      {
         var r = await client.SendAsync(found!.LocationId, found.Id, channel, contact.Value, lang,
            ReceiptSendRules.OpId(found.Id, channel, contact.Value, 0),
            smsAvailable, ct).ConfigureAwait(false);
         // Falls back to the locally masked contact when the client returns none. An explicit
         // ok false from the server is a refused send.
         return r.Ok ? new ReceiptDelivery.Sent(r.ToMasked ?? to) : new ReceiptDelivery.Failed(ReceiptSendError.Failed);
      }
      catch (ReceiptSendFailure f)
      {
         return new ReceiptDelivery.Failed(f.Reason);
      }
   }
}
