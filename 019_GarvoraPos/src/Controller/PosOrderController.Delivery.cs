using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
	public bool StartDeliveryTicket(string address, string notes)
	{
		var t = T;
		// Only an active ticket not yet bound to an order can become a delivery.
		if (!t.Active || t.TargetOrder != null) return false;
		// Bumping the sequence makes any geocode reply still in flight stale, because
		// QuoteDeliveryAsync compares it.
		Interlocked.Increment(ref _deliveryQuoteSeq);
		// Held flags are cleared on every line. The list is copied only when some line is held.
		IReadOnlyList<TicketLine> lines = t.Lines.Any(l => l.Held)
			? [.. t.Lines.Select(l => l.Held ? l with { Held = false } : l)]
			: t.Lines;
		Taking.Value = t with
		{
			OrderType = "delivery", CustomOrderType = null,
			Delivery = PosDelivery.Normalize(address, notes, "cash"), Lines = lines,
		};
		return true;
	}

	/// <summary>Сохраняет реквизиты доставки и код оплаты; телефон/имя — и в покупателя тикета;
	/// введённая вручную сумма доставки — только когда это правка (<paramref name="feeEdited"/>).</summary>
	public bool SetDeliveryDetails(string name, string phone, string address, string notes, string payMethod,
		string fee = null!, bool feeEdited = false)
	{
		if (!T.IsDeliveryTicket) return false;
		var nm = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
		var ph = phone?.Trim() ?? "";
		// The customer is null only when both phone and name are empty. A phone failing PhoneOk is
		// kept as typed, not normalized.
		var customer = ph.Length == 0 && nm == null ? null
			: new PosTicketCustomer(PosCustomer.PhoneOk(ph) ? PosCustomer.E164(ph) : ph, nm);
		SetTaking(x =>
		{
			if (!x.IsDeliveryTicket || x.Delivery is not { } d) return x;
			// The geocoded point, quoted address and in-flight flag carry over; the manual fee
			// changes only on an edit.
			var norm = PosDelivery.Normalize(address, notes, payMethod) with
			{
				Point = d.Point, QuotedAddress = d.QuotedAddress,
				ManualFee = feeEdited ? PosDelivery.ParseFee(fee) : d.ManualFee,
				Geocoding = d.Geocoding,
			};
			// A geocode miss survives only while the address is unchanged, so editing the address
			// allows a new quote.
			norm = norm with { GeocodeMissed = d.GeocodeMissed && PosGeocoder.SameAddress(d.Address, norm.Address) };
			return x with { Customer = customer, CustomerCleared = false, Delivery = norm };
		});
		return true;
	}

	/// <summary>
	/// A quote is due only with no manual fee, no lookup running, no prior miss, a non-blank
	/// address, and either no point or an address changed since the last quote.
	/// </summary>
	public static bool DeliveryQuoteDue(TakingUi t) => t.IsDeliveryTicket && t.DeliveryCanQuote
		&& t.Delivery is { ManualFee: null, Geocoding: false, GeocodeMissed: false } d
		&& d.Address.Trim().Length > 0 && (d.Point == null || !PosGeocoder.SameAddress(d.Address, d.QuotedAddress));

	/// <summary>Определяет точку адреса; каждый тап нумерует запрос, и устаревший ответ
	/// (адрес уже изменился, пока шёл запрос) молча выбрасывается.</summary>
	public async Task<bool> QuoteDeliveryAsync(Func<string, CancellationToken, Task<string?>> get, CancellationToken ct = default)
	{
		var t0 = T;
		if (!t0.IsDeliveryTicket || !t0.DeliveryCanQuote || t0.Delivery?.Address.Trim() is not { Length: > 0 } address) return false;
		var seq = Interlocked.Increment(ref _deliveryQuoteSeq);
		SetTaking(static t => t.Delivery is { } d ? t with { Delivery = d with { Geocoding = true } } : t);
		var hit = await PosGeocoder.ForwardAsync(get, address, t0.Location?.Country, t0.Location?.Venue, ct).ConfigureAwait(false);
		// A newer request or ticket start has bumped the counter. This reply is dropped, and the
		// Geocoding flag is left for the newer request.
		if (Volatile.Read(ref _deliveryQuoteSeq) != seq) return false;
		// On cancellation the Geocoding flag is cleared so the ticket is not left stuck in lookup.
		if (ct.IsCancellationRequested)
		{
			SetTaking(static t => t.Delivery is { } d ? t with { Delivery = d with { Geocoding = false } } : t);
			return false;
		}
		SetTaking(t => t.Delivery is { } d
			? t with
			{
				Delivery = hit == null
					// Адрес не найден — флаг промаха до правки адреса; авторасчёт не заменяется расстоянием.
					? d with { GeocodeMissed = true, Geocoding = false }
					// With a point the fee is priced from the distance (TakingUi.DeliveryFeeForCart)
					// unless a manual fee is set.
					: d with { Point = hit, QuotedAddress = address, GeocodeMissed = false, Geocoding = false },
			}
			: t);
		return hit != null;
	}

	/// <summary>Пересчитывает сумму доставки по расстоянию; false, если пересчитывать нечего.</summary>
	public bool RecalcDeliveryFee()
	{
		// Returns false when no manual fee is set. Clearing it lets the distance price apply on
		// the next quote.
		if (!T.IsDeliveryTicket || T.Delivery is not { ManualFee: not null }) return false;
		SetTaking(static x => x.IsDeliveryTicket && x.Delivery is { } d ? x with { Delivery = d with { ManualFee = null } } : x);
		return true;
	}
}
