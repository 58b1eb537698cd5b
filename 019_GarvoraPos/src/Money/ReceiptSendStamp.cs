// ReceiptSendStamp — Garvora's fiscal‑contact stamp.  It rides a SALE the caller
// already built: the POS knows the buyer's contact only at the pay sheet, so
// {SellPayload} cannot carry it — this carries it onto that POS's outbox payload
// instead.
//
// It is armed ONLY when the venue fiscal is FR (the caller supplies `isRu`).
// A non‑FR cash desk: isRu == false ⇒ nothing armed, a true no‑op pass‑through.

using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Keeps per-order state across sales. Order ids are compared case-insensitively.
/// </summary>
public sealed class ReceiptSendStamp
{
   private readonly ConcurrentDictionary<string, Armed> _armed =
      new(StringComparer.OrdinalIgnoreCase);
   private readonly ConcurrentDictionary<string, bool> _stamped =
      new(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// Arm a contact before the caller's {LanPaySale.SellAsync}.  isRu is the
   /// caller's per‑sale "am I FR" FACT; not FR / no contact ⇒ nothing to arm.
   /// Re‑arming the same {orderId} REPLACES (retry‑safe).
   /// </summary>
   public void Arm(string orderId, ReceiptContact? contact, bool isRu, bool paperless)
   {
      if (string.IsNullOrWhiteSpace(orderId))
         return;
      // Cleared first so a previous sale's Success is never reported for the new buyer.
      _stamped.TryRemove(orderId, out _);                 // a fresh buyer re‑enables stamping
      // Removing the entry keeps a retried sale from carrying an earlier buyer's contact.
      if (contact is null || !isRu)
         _armed.TryRemove(orderId, out _);                // no contact / not FR DROPS the old stamp
      else
         _armed[orderId] = new Armed(contact, isRu, paperless);
   }

   /// <summary>Forget an order's stale stamp (the sale, or the whole trip).</summary>
   public void Disarm(string orderId)
   {
      if (string.IsNullOrWhiteSpace(orderId))
         return;
      _armed.TryRemove(orderId, out _);
      _stamped.TryRemove(orderId, out _);
   }

   /// <summary>True iff the order's stamped sale completed (Success).</summary>
   public bool Stamped(string orderId)
      => !string.IsNullOrWhiteSpace(orderId) && _stamped.TryGetValue(orderId, out var stamped) && stamped;

   /// <summary>
   /// The caller's whole change set: wrap the transport's sell leg once.  Per intercepted sell:
   /// {StampAsync} → inner sell → on Success mark the order stamped.  Every non‑Success
   /// outcome keeps the ORIGINAL payload/opId (the same retry contract the transport keeps).
   /// </summary>
   /// <param name="status">cached seller facts (the peer's LAN‑status); null ⇒ no seller facts.</param>
   public Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>> Wrap(
      Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>> inner,
      Func<string, CancellationToken, Task<JsonNode>>? status)
   {
      return async (loc, payload, ct) =>
      {
         var (stamped, order) = await StampAsync(loc, payload, status, ct).ConfigureAwait(false);
         var outcome = await inner(loc, stamped, ct).ConfigureAwait(false);
         // The order is marked only when a stamp was actually applied and the sale returned
         // Success. Otherwise Stamped stays false.
         if (order is not null && outcome is LanSaleOutcome.Success)
            _stamped[order] = true;
         return outcome;
      };
   }

   public async Task<(JsonObject Payload, string? Order)> StampAsync(string locationId,
      JsonObject payload, Func<string, CancellationToken, Task<JsonNode>>? status,
      CancellationToken ct = default)
   {
      // Payloads that carry kind or client pass through untouched. An empty table skips opId
      // parsing altogether.
      if (_armed.IsEmpty || payload["kind"] != null || payload["client"] != null)
         return (payload, null);
      // An unarmed order returns the original payload with no order, so Wrap marks nothing.
      if (OpIdOf(payload) is not { } opId || OrderOf(opId) is not { } order
                                          || !_armed.TryGetValue(order, out var armed))
         return (payload, null);

      ReceiptContactCaps? caps = null;
      // A failed status lookup, other than our own cancellation, leaves caps null.
      // FiscalContactFields then decides without seller facts.
      if (status != null)
      {
         try
         {
            caps = ReceiptContactCaps.Of(await status(locationId, ct).ConfigureAwait(false));
         }
         catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
         {
            caps = null;                   // unknown seller facts
         }
      }
      var contact = ReceiptSendRules.FiscalContactFields(
         armed.Contact, caps, armed.IsRu, armed.Paperless);
      // Returns the caller's own object, not a copy.
      if (contact.Count == 0)
         return (payload, null);                            // NO‑IMPRINT — no stamp, no change, retry‑safe
      // The clone leaves the caller's payload unmodified, so a retry with that payload gets
      // stamped afresh.
      var stamped = (JsonObject)payload.DeepClone();
      foreach (var (k, v) in contact)
         stamped[k] = v?.DeepClone();
      return (stamped, order);                           // stamped, not yet sold (Success ⇒ Wrap marks it)
   }


   /// <summary>OpId IS orderId at round 0, or {orderId}_{round} on a same‑stamp retry.</summary>
   private string? OrderOf(string opId)
   {
      // An exact match wins first. For example, opId "A_2" resolves to "A_2" when that id is
      // armed, and to "A" otherwise.
      if (_armed.ContainsKey(opId))
         return opId;                                  // round 0
      foreach (var order in _armed.Keys)              // transport retry {order}_{round}
         if (opId.StartsWith(order + "_", StringComparison.OrdinalIgnoreCase))
            return order;
      return null;
   }

   /// <summary>
   /// Only a non-empty string opId counts. A missing or non-string opId leaves the sale unstamped.
   /// </summary>
   private static string? OpIdOf(JsonObject payload)
      => payload["opId"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

   private sealed record Armed(ReceiptContact Contact, bool IsRu, bool Paperless);
}
