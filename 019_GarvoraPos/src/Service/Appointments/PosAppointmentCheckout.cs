using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Service.Appointments;

/// <summary>
/// The appointments/POS seam. Two POS-catalog commands for the visit-desk lane —
/// <c>appointmentCheckout</c> and <c>bookVisit</c> — over facts the host pushes: <c>appt.vertical</c> (the shop's
/// location is an appointment vertical) and <c>appt.visit</c> (a visit session is open). Platform-independent core:
/// no UI here; these are the testable primitives the POS engine and the shell both call.
/// </summary>
public static class PosAppointmentCheckout
{
	/// <summary>Platform-owned command ids.</summary>
	public const string CommandId = "appointmentCheckout",
	                    BookVisitId = "bookVisit";

	/// <summary>Fact keys the host sets (<see cref="PosCommandContext.Has"/>).</summary>
	public static class Facts
	{
		public const string Vertical = "appt.vertical", // the shop's location is an appointment vertical
		                    Visit    = "appt.visit";    // a visit session is open
	}

	/// <summary>The business types that count as appointment verticals (case-insensitive).</summary>
	public static readonly IReadOnlySet<string> Verticals =
		new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "beauty", "booking_services", "professional_services" };

	/// <summary>
	/// The type is trimmed before lookup, and the lookup ignores case.
	/// </summary>
	public static bool IsAppointmentVertical(string? businessType) =>
		!String.IsNullOrWhiteSpace(businessType) && Verticals.Contains(businessType.Trim());

	/// <summary>The reservation statuses that may be checked out.</summary>
	static readonly HashSet<string> CheckoutStatuses =
		new() { "pending", "confirmed", "seated", "completed" };

	/// <summary>A class occurrence's own Reservation row (<c>class.role == "session"</c>): checkout never charges the
	/// session row itself.</summary>
	public static bool IsClassSession( Reservation r )
	{
		System.Nullable<JsonElement> cf = Field( r, "class" );
		JsonElement                  cd;
		// Only the exact lowercase string "session" marks a session row.
		return cf.HasValue && (cd = cf.GetValueOrDefault()).ValueKind == JsonValueKind.Object
			&& cd.TryGetProperty( "role", out JsonElement cr ) && cr.ValueKind == JsonValueKind.String && cr.GetString() == "session";
	}

	/// <summary>
	/// The status match is ordinal and case-sensitive, so "Confirmed" is not checkout-able.
	/// </summary>
	public static bool CanCheckout( Reservation r ) =>
		r is not null && !IsClassSession( r ) && CheckoutStatuses.Contains( r.Status );

	/// <summary>The venue's time zone by id; <c>null</c> when blank or unknown (callers then use the device zone).</summary>
	public static TimeZoneInfo Zone( string? id )
	{
		// A blank id is not an error and simply yields null.
		if ( String.IsNullOrWhiteSpace( id ) ) return null;

		try { return TimeZoneInfo.FindSystemTimeZoneById( id.Trim() ); }
		catch ( TimeZoneNotFoundException ) { return null; }
		catch ( InvalidTimeZoneException ) { return null; }
	}

	/// <summary>The instant a reservation's <c>start</c> denotes; <c>null</c> when it won't parse.</summary>
	static DateTimeOffset? Instant( string iso ) =>
		!String.IsNullOrWhiteSpace( iso ) && DateTimeOffset.TryParse(
			iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset t ) ? t : null;

	/// <summary>The venue-zone local date-time of <paramref name="at"/>.</summary>
	static DateTime VenueLocal( DateTimeOffset at, TimeZoneInfo zone ) =>
		TimeZoneInfo.ConvertTime( at, zone ?? TimeZoneInfo.Local ).DateTime;

	/// <summary>Does <paramref name="start"/> fall on the same venue-local day as <paramref name="now"/>? An unparseable
	/// start never does.</summary>
	public static bool OnVenueToday( string start, DateTimeOffset now, TimeZoneInfo zone )
	{
		DateTimeOffset? t = Instant( start );

		// Both instants are converted in the same zone, so the day boundary is midnight in the
		// venue zone, or in the device zone when zone is null.
		return t is not null && VenueLocal( t.GetValueOrDefault(), zone ).Date == VenueLocal( now, zone ).Date;
	}

	/// <summary>The venue-local HH:mm a reservation's <c>start</c> shows; — when the instant doesn't parse.</summary>
	public static string Time( string start, TimeZoneInfo zone )
	{
		DateTimeOffset? t = Instant( start );

		return t is null ? "—" : VenueLocal( t.GetValueOrDefault(), zone ).ToString( "HH:mm", CultureInfo.InvariantCulture );
	}

	/// <summary>The venue-zone "today" checkout candidates, ordered by start (unparseable last).</summary>
	public static IReadOnlyList<PosAppointmentRow> TodaysRows(
		IEnumerable<Reservation>            list,
		DateTimeOffset                      now,
		TimeZoneInfo                        zone,
		Func<string, string>                serviceName,
		Func<string, string>                providerName )
	{
		List<PosAppointmentRow> rows = [];

		// Rows with an unparseable start never pass OnVenueToday. OrderBy is stable, so equal
		// starts keep their input order.
		rows.AddRange( list.Where( r => OnVenueToday( r.Start, now, zone ) && CanCheckout( r ) )
			.OrderBy( r => Instant( r.Start ) ?? DateTimeOffset.MaxValue )
			.Select( r => new PosAppointmentRow(
				r.Id, r.Start, (r.Name ?? "").Trim(),
				String.IsNullOrWhiteSpace( r.ServiceItemId ) ? null : serviceName( r.ServiceItemId ),
				String.IsNullOrWhiteSpace( r.ResourceId ) ? null : providerName( r.ResourceId ),
				r.Status == "completed" ) ) );

		return rows;
	}

	/// <summary>Client-side narrowing of <paramref name="rows"/> by name/service/provider, keeping order.</summary>
	public static IReadOnlyList<PosAppointmentRow> Filter( IReadOnlyList<PosAppointmentRow> rows, string query )
	{
		string q = (query ?? "").Trim();

		// An empty query returns the same list instance, not a copy.
		if ( q.Length == 0 ) return rows;

		// The match is culture-sensitive and case-insensitive. A null name, service or provider is
		// treated as empty.
		return [.. rows.Where( r => new[] { r.Name, r.Service, r.Provider }.Any( s => (s ?? "").Contains( q, StringComparison.CurrentCultureIgnoreCase ) ) )];
	}

	/// <summary>Currencies whose minor unit has three decimals.</summary>
	static readonly HashSet<string> ThreeDecimal = new( StringComparer.Ordinal ) { "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND" };

	/// <summary>Minor units per major unit in <paramref name="currency"/>: 1000 for the three-decimal currencies, 1 for
	/// zero-decimal ones and UYI, otherwise 100; a blank currency is 100.</summary>
	public static long MinorFactor( string currency )
	{
		// Codes are trimmed and upper-cased, so " kwd" matches KWD.
		string code = (currency ?? "").Trim().ToUpperInvariant();

		if ( code.Length == 0 ) return 100;
		if ( ThreeDecimal.Contains( code ) ) return 1000;

		// Currencies that BillMoney reports as zero-decimal, plus UYI, use factor 1. Everything
		// else not listed as three-decimal uses 100.
		return Garvora.Orders.Bill.BillMoney.IsZeroDecimal( code ) || code == "UYI" ? 1 : 100;
	}

	/// <summary>A currency's minor integer → the engine's MAJOR magnitude, by the currency's own factor.</summary>
	public static double ToMajor( long minor, string currency ) => minor / (double)MinorFactor( currency );

	/// <summary>Rounds to 2 decimals, half away from zero.</summary>
	static double Round2( double v ) => Math.Round( v * 100, MidpointRounding.AwayFromZero ) / 100;

	/// <summary>Currency-minor integer → POS-bill minor (hundredths of the major unit).</summary>
	public static long PosMinor( long currencyMinor, string currency ) =>
		(long)Math.Round( ToMajor( currencyMinor, currency ) * 100, MidpointRounding.AwayFromZero );

	/// <summary>The employee's offerings — the <c>offerings</c> unknown-field array on an employee entry;
	/// absent/malformed = none (never a default price).</summary>
	public static IReadOnlyList<ProviderOffering> Offerings( EmployeeEntry e )
	{
		// An absent, null or non-array offerings field gives an empty list, never a default
		// offering.
		if ( e?.UnknownFields?.GetValueOrDefault( "offerings" ) is not { ValueKind: JsonValueKind.Array } arr )
			return [];

		List<ProviderOffering> rows = [];

		foreach ( JsonElement o in arr.EnumerateArray() )
		{
			if ( o.ValueKind != JsonValueKind.Object ) continue;

			string svc = Str( o, "serviceItemId" ); if ( svc is null ) continue;

			// Only whole, non-negative numbers count as a price. Values like 12.5 or -1 leave
			// PriceMinor null, so the offering still governs the service but pricing falls
			// through.
			long? price =
				o.TryGetProperty( "priceMinor", out JsonElement pe ) && pe.ValueKind == JsonValueKind.Number &&
				pe.TryGetDouble( out double d ) && !Double.IsNaN( d ) && !Double.IsInfinity( d ) && d >= 0 && Math.Floor( d ) == d
					? (long)d : (long?)null;

			// Entries are trimmed and blanks dropped. An offering whose location entries are all
			// blank therefore becomes an any-location offering.
			List<string> locations = o.TryGetProperty( "locationIds", out JsonElement le ) && le.ValueKind == JsonValueKind.Array
				? [.. le.EnumerateArray().Where( x => x.ValueKind == JsonValueKind.String ).Select( x => x.GetString().Trim() ).Where( x => x.Length > 0 )]
				: [];

			rows.Add( new ProviderOffering( svc, price, locations ) );
		}

		return rows;
	}

	/// <summary>The offering that governs <paramref name="serviceItemId"/> at <paramref name="locationId"/>: a
	/// location-named offering wins over an any-location one (a service not sold at this location has none → caller falls
	/// through).</summary>
	public static ProviderOffering? ResolveOffering( IReadOnlyList<ProviderOffering> offerings, string serviceItemId, string locationId )
	{
		// A null or empty offering list, or a missing service id, resolves to no offering.
		if ( String.IsNullOrEmpty( serviceItemId ) || offerings is null || offerings.Count <= 0 ) return null;

		ProviderOffering any = null;

		foreach ( ProviderOffering o in offerings )
		{
			if ( o.ServiceItemId != serviceItemId ) continue;

			// The first any-location offering is kept. A location-named match still wins even when
			// it comes later in the list.
			if ( o.LocationIds.Count == 0 ) { any ??= o; continue; }
			// With a blank locationId, a location-named offering never matches, so only an
			// any-location one can apply.
			if ( !String.IsNullOrEmpty( locationId ) && o.LocationIds.Contains( locationId ) ) return o;
		}

		return any;
	}

	/// <summary>The PRICE a visit ticket is built at: (1) the reservation's own booking-time snapshot; (2) the provider's
	/// offering for this service at this location (<see cref="ResolveOffering"/>); (3) the catalog price; (4) 0, with
	/// <see cref="VisitPriceSource.None"/> so the caller can say so — never fabricated.</summary>
	public static (double Price, VisitPriceSource Source) ResolvePrice(
		Reservation                        r,
		IReadOnlyList<ProviderOffering>    offerings,
		string                             locationId,
		double?                            catalogPriceMajor,
		string                             currency )
	{
		double? snapMinor = Num( r, "priceSnapshotMinor" );

		// A negative snapshot is ignored and pricing falls through to the offering. A zero
		// snapshot is kept and prices the visit at 0.
		if ( snapMinor is { } sm && sm >= 0 )
		{
			string cur = StrField( r, "priceSnapshotCurrency" );

			// The snapshot is rounded to a whole minor integer, then divided by the factor of the
			// snapshot's own currency, which wins over the account currency when non-blank. For
			// example, 1250 in a factor-100 currency gives 12.5, and 12345 in a three-decimal
			// currency gives 12.345, which Round2 cuts to 12.35.
			return ( Round2( ToMajor( (long)Math.Round( sm ), cur is { Length: > 0 } ? cur : currency ) ), VisitPriceSource.Snapshot );
		}

		ProviderOffering off = !String.IsNullOrEmpty( r.ServiceItemId ) ? ResolveOffering( offerings, r.ServiceItemId, locationId ) : null;

		// An offering that matched but carries no price skips straight to the catalog. No other
		// offering for the service is tried.
		if ( off?.PriceMinor is { } om && om >= 0 ) return ( Round2( ToMajor( om, currency ) ), VisitPriceSource.Offering );
		if ( catalogPriceMajor is { } cp && Double.IsFinite( cp ) && cp >= 0 ) return ( Round2( cp ), VisitPriceSource.Catalog );

		return ( 0.0, VisitPriceSource.None );
	}

	/// <summary>The options a reservation carried in its <c>serviceOptions</c> unknown field: group → option ids, and
	/// per <c>groupId:optionId</c> the option's price and name — so the ticket prices surcharges without a second
	/// catalog fetch.</summary>
	public static (IReadOnlyDictionary<string, IReadOnlyList<string>> Lines,
	               IReadOnlyDictionary<string, double>               Prices,
	               IReadOnlyDictionary<string, string>               Names) OptionFields( Reservation r )
	{
		Dictionary<string, List<string>> names = new( StringComparer.Ordinal );
		Dictionary<string, double>       prices = new( StringComparer.Ordinal );
		Dictionary<string, string>       labels = new( StringComparer.Ordinal );

		if ( Field( r, "serviceOptions" ) is { ValueKind: JsonValueKind.Array } arr )
		{
			foreach ( JsonElement o in arr.EnumerateArray() )
			{
				if ( o.ValueKind != JsonValueKind.Object ) continue;
				string gid = Str( o, "groupId" ); if ( gid is null ) continue;
				string oid = Str( o, "optionId" ); if ( oid is null ) continue;

				// A repeated option id within one group is listed twice. Its price and name take
				// the last occurrence.
				if ( !names.TryGetValue( gid, out List<string> l) ) l = names[gid] = [];
				l.Add( oid );

				var key = gid + ":" + oid;
				// A missing or non-numeric price becomes 0. Negative prices are kept as they are.
				prices[key] = o.TryGetProperty( "price", out JsonElement pe ) && pe.ValueKind == JsonValueKind.Number
					&& pe.TryGetDouble( out double d ) && !Double.IsNaN( d ) && !Double.IsInfinity( d )
						? Round2( d ) : 0;

				var name = o.TryGetProperty( "name", out JsonElement ne ) && ne.ValueKind == JsonValueKind.String
					? ne.GetString() ?? "" : "";

				// A blank name falls back to the option id, so every key has a label.
				labels[key] = name.Length > 0 ? name : oid;
			}
		}

		return ( names.ToDictionary( kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal ), prices, labels );
	}

	/// <summary>The appointment's SERVICE line — null when the reservation names no service; priced by
	/// <see cref="ResolvePrice"/>, named from the catalog row or else <paramref name="fallbackName"/>.</summary>
	public static TicketLine ServiceLine(
		Reservation            r,
		string                 lineId,
		string                 locationId,
		string                 currency,
		VisitCatalogHit        service,                 // the catalog row for the service item, null = unresolved
		IReadOnlyList<ProviderOffering> providerOfferings,
		string                 fallbackName )
	{
		if ( String.IsNullOrWhiteSpace( r.ServiceItemId ) ) return null;

		double price = ResolvePrice( r, providerOfferings, locationId, service?.PriceMajor, currency ).Price;
		// The second element holds option prices in major units keyed by "group:option". It is
		// passed only when there are option groups.
		var (lines, cents, opts) = OptionFields( r );
		var line = new TicketLine
		{
			LineId           = lineId,
			ItemId           = r.ServiceItemId,
			Name             = !String.IsNullOrWhiteSpace( service?.Name ) ? service.Name : fallbackName,
			Quantity         = 1,
			ItemPrice        = price,
			Modifiers        = lines,
			ModifierPrices   = lines.Count > 0 ? cents : new Dictionary<string, double>(),
			OptionNames      = opts,
			ProviderSub      = String.IsNullOrWhiteSpace( r.ResourceId ) ? null : r.ResourceId
		};

		return line;
	}

	/// <summary>Stable line id for a visit work line, from the platform's own work-row id.</summary>
	public static string WorkLineId( string extraId ) => "vx" + extraId;

	/// <summary>The platform work lines on a visit's Reservation (<c>visitWork.services</c>) as POS ticket lines.
	/// Price = the provider offering, else the catalog price, else 0; the name falls back to the work row's own name.</summary>
	public static IReadOnlyList<TicketLine> WorkLines(
		Reservation         r,
		string              locationId,
		string              currency,
		Func<string, VisitCatalogHit> catalog,
		IReadOnlyList<ProviderOffering> providerOfferings,
		string              fallbackName )
	{
		if ( Field( r, "visitWork" ) is not { ValueKind: JsonValueKind.Object } vw || !vw.TryGetProperty( "services", out JsonElement arr ) || arr.ValueKind != JsonValueKind.Array ) return [];

		List<TicketLine> lines = [];

		foreach ( JsonElement e in arr.EnumerateArray() )
		{
			if ( e.ValueKind != JsonValueKind.Object ) continue;

			string id   = Str( e, "id" );     if ( id is null ) continue;
			string item = Str( e, "itemId" ); if ( item is null ) continue;
			// A missing, non-numeric or non-positive quantity drops the work row entirely.
			double qty  = e.TryGetProperty( "quantity", out JsonElement qe ) && qe.ValueKind == JsonValueKind.Number && qe.TryGetDouble( out double qd ) ? qd : 0;
			if ( qty <= 0 ) continue;

			VisitCatalogHit hit   = catalog( item );
			double priceMajor =
				ResolveOffering( providerOfferings, item, locationId )?.PriceMinor is { } om && om >= 0
					? Round2( ToMajor( om, currency ) )
				: hit?.PriceMajor is { } cp && Double.IsFinite( cp ) && cp >= 0
					? cp
				: 0.0;

			// Quantity rounds half away from zero with a floor of 1, so 0.4 becomes 1 and 2.5
			// becomes 3. Work lines have no snapshot step, and the catalog price is rounded to 2
			// decimals only here.
			lines.Add( new TicketLine
			{
				LineId    = WorkLineId( id ),
				ItemId    = item,
				Name      = !String.IsNullOrWhiteSpace( hit?.Name ) ? hit.Name : Str( e, "name" ) ?? fallbackName,
				Quantity  = Math.Max( 1, Math.Round( qty, MidpointRounding.AwayFromZero ) ),
				ItemPrice = Round2( priceMajor ),
				ProviderSub = String.IsNullOrWhiteSpace( r.ResourceId ) ? null : r.ResourceId
			} );
		}

		return lines;
	}

	/// <summary>Work lines not already on the ticket (by line id) — the "Add to ticket" set.</summary>
	public static IReadOnlyList<TicketLine> Missing( IReadOnlyList<TicketLine> work, IEnumerable<string> billed )
	{
		// Duplicate billed ids are harmless, since only membership is checked.
		HashSet<string> have = [.. billed];

		return [.. work.Where( l => !have.Contains( l.LineId ) )];
	}

	/// <summary>The desk's supplement-charge OrderId for a visit: the visit's own order id with an UPPERCASE "X"
	/// suffix, plus the attempt number from the second attempt on, so it never collides with the ordinary visit
	/// charge.</summary>
	public static string SupplementOrderId( string rsvId, int attempt = 0 ) =>
		Garvora.Pos.Taking.ReservationPreorder.VisitOrderId( rsvId ) + "X" + ( attempt > 0 ? ( attempt + 1 ).ToString( CultureInfo.InvariantCulture ) : "" );

	/// <summary>The visit's CAPTURED amount (currency-minor integer). Zero unless the payment status is paid with no
	/// pending/succeeded refund; <c>captures[]</c> is summed, <c>deposit.amountMinor</c> is the fallback when there are
	/// no captures.</summary>
	public static long CapturedMinor( Garvora.Orders.Hall.Reservation r )
	{
		// Any status other than "paid", including "refunded", captures nothing here. Deposit
		// relies on this to tell "refund" apart from "not_paid".
		if ( r.PaymentStatus != "paid" ) return 0;

		var rstat = Field( r, "refund" ) is { ValueKind: JsonValueKind.Object } ro ? Str( ro, "status" ) : null;
		if ( rstat == "pending" || rstat == "succeeded" ) return 0;

		long sum = 0;
		int  caps = 0;

		// Every element of captures counts toward caps, even non-objects or zero amounts. So a
		// present, non-empty captures array always blocks the deposit fallback, even when nothing
		// in it sums.
		if ( Field( r, "captures" ) is { ValueKind: JsonValueKind.Array } caps_ )
			foreach ( JsonElement c in caps_.EnumerateArray() )
			{
				caps++;
				// Fractional amounts round half away from zero. For example, captures of 500 and
				// 250.5 sum to 751.
				if ( c.ValueKind == JsonValueKind.Object && c.TryGetProperty( "amountMinor", out JsonElement a )
					&& a.ValueKind == JsonValueKind.Number && a.TryGetDouble( out double v ) && v > 0 )
					sum += (long)Math.Round( v, MidpointRounding.AwayFromZero );
			}

		// The deposit amount is used only when captures is absent or empty.
		if ( sum == 0 && caps == 0 && r.Deposit?.AmountMinor is > 0 and { } d ) sum = d;

		return sum;
	}

	/// <summary>The visit's deposit state for <paramref name="orderId"/>. Kinds:
	/// <list type="bullet">
	///   <item><c>none</c> — no deposit and no payment status.</item>
	///   <item><c>refund</c> — paid but a refund is pending/succeeded, or the payment was refunded.</item>
	///   <item><c>not_paid</c> — nothing captured.</item>
	///   <item><c>applied_elsewhere</c> — the deposit was applied to another order (<c>depositAppliedOrderId</c>).</item>
	///   <item><c>currency</c> — captured in a different currency than the account.</item>
	///   <item>empty — the capture is credited to this order, in POS-bill minor.</item>
	/// </list></summary>
	public static VisitDepositState Deposit( Reservation r, string orderId, string currency )
	{
		if ( r is null || ( r.Deposit is null && r.PaymentStatus is null ) )
			return new VisitDepositState( 0, 0, null, "none" );

		string refund = Field( r, "refund" ) is { ValueKind: JsonValueKind.Object } ro ? Str( ro, "status" ) : null;

		// The "or" pattern binds to refund alone, so this reads as paid && (pending || succeeded).
		if ( r.PaymentStatus == "paid" && refund is "pending" or "succeeded" )
			return new VisitDepositState( 0, 0, null, "refund" );

		long captured = CapturedMinor( r );

		if ( captured <= 0 )
			return new VisitDepositState( 0, 0, null, r.PaymentStatus == "refunded" ? "refund" : "not_paid" );

		string cap  = (r.Deposit?.Currency ?? "").Trim().ToUpperInvariant();
		string acct = (currency ?? "").Trim().ToUpperInvariant();
		// The deposit's currency decides the conversion, and the account currency is used only
		// when it is blank. For example, 1500 in a three-decimal currency gives 1.5 major, which
		// is 150 POS minor.
		string cur  = cap.Length > 0 ? cap : acct;
		long pos  = PosMinor( captured, cur );
		string curl = cur.Length > 0 ? cur : null;

		string ao = StrField( r, "depositAppliedOrderId" );

		// The applied-elsewhere check runs before the currency check. Either way the amount is
		// reported as available while 0 is credited to this order.
		if ( ao is { Length: > 0 } && ao != orderId )
			return new VisitDepositState( 0, pos, curl, "applied_elsewhere" );

		// A blank currency on either side never counts as a mismatch.
		if ( cap is { Length: > 0 } && acct is { Length: > 0 } && cap != acct )
			return new VisitDepositState( 0, pos, curl, "currency" );

		return new VisitDepositState( pos, pos, curl, "" );
	}

	/// <summary>"Book a visit": the admin booking page seeded with <c>repeat=&lt;rsvId&gt;&amp;loc=&lt;locParam&gt;</c>.</summary>
	public static string BookVisitUrl( string adminBase, string locale, string rsvId, string locParam )
	{
		string loc = string.IsNullOrWhiteSpace( locale ) ? "en" : locale.Trim();

		// A blank locale becomes "en", and trailing slashes on the base are dropped. rsvId and
		// locParam must not be null, because Uri.EscapeDataString throws on null.
		return $"{(adminBase ?? "").TrimEnd( '/' )}/{Uri.EscapeDataString( loc )}/appointments" +
		       $"?repeat={Uri.EscapeDataString( rsvId )}&loc={Uri.EscapeDataString( locParam )}";
	}

	/// <summary>The platform's web POS checkout for a visit: <c>pos?fromVisit=&lt;rsvId&gt;&amp;loc=&lt;locParam&gt;</c>.</summary>
	public static string WebCheckoutUrl( string adminBase, string locale, string rsvId, string locParam )
	{
		string loc = string.IsNullOrWhiteSpace( locale ) ? "en" : locale.Trim();

		// The same shape as BookVisitUrl, so it has the same null precondition on rsvId and
		// locParam.
		return $"{(adminBase ?? "").TrimEnd( '/' )}/{Uri.EscapeDataString( loc )}/pos" +
		       $"?fromVisit={Uri.EscapeDataString( rsvId )}&loc={Uri.EscapeDataString( locParam )}";
	}

	/// <summary>Adds a <c>customer {name?, phone?}</c> object to a create body from the preorder's reservation — only
	/// when the reservation is not preorder-eligible and the body carries no customer yet; an empty customer adds no
	/// key.</summary>
	public static void PutCreate( JsonObject o, PreorderContext pre )
	{
		// A customer object already on the body is never replaced. A JSON null there reads as
		// absent and does get replaced.
		if ( pre is null || ReservationPreorder.Eligible( pre.Reservation ) || o["customer"] is not null ) return;

		var cust = new JsonObject();

		string n = (pre.Reservation.Name ?? "").Trim();  if ( n.Length > 0 ) cust["name"]  = n;
		string p = (pre.Reservation.Phone ?? "").Trim(); if ( p.Length > 0 ) cust["phone"] = p;

		// When both name and phone are blank, the body gets no customer key at all.
		if ( cust.Count > 0 ) o["customer"] = cust;
	}

	/// <summary>Patient-first label: the linked patient's name when present, else the booking's
	/// patron name.</summary>
	public static string PatientLabel( Garvora.Orders.Hall.Reservation r )
	{
		// The patient name is trimmed. A blank one falls back to the booking name.
		if ( Field( r, "patient" ) is { ValueKind: JsonValueKind.Object } p && Str( p, "name" ) is { } n )
			return n;

		return (r.Name ?? "").Trim();
	}

	static System.Nullable<JsonElement> Field( Reservation r, string key ) =>
		r.UnknownFields is not null && r.UnknownFields.TryGetValue( key, out JsonElement v ) ? v : (System.Nullable<JsonElement>)null;

	static string StrField( Reservation r, string key ) =>
		Field( r, key ) is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;

	/// <summary>
	/// NaN and infinities read as absent, so callers never see a non-finite value.
	/// </summary>
	static double? Num( Reservation r, string key ) =>
		Field( r, key ) is { ValueKind: JsonValueKind.Number } e && e.TryGetDouble( out double d ) && !Double.IsNaN( d ) && !Double.IsInfinity( d ) ? d : (double?)null;

	/// <summary>
	/// Values are trimmed, and a blank or whitespace-only string reads as absent.
	/// </summary>
	static string Str( JsonElement o, string key ) =>
		o.TryGetProperty( key, out JsonElement v ) && v.ValueKind == JsonValueKind.String && ( v.GetString() ?? "").Trim() is { Length: > 0 } s ? s : null;

	/// <summary>
	/// Both commands yield no state unless the POS is taking and the vertical fact is set.
	/// Checkout's flag is false while the ticket is busy, and bookVisit's flag is true only with an
	/// open visit.
	/// </summary>
	public static IReadOnlyList<PosCommandRule> Rules { get; } =
	[
		new PosCommandRule( CommandId, c =>
			!c.Taking || !c.Has( Facts.Vertical ) ? null
			: new PosCommandState( CommandId, !c.TicketBusy ) ),

		new PosCommandRule( BookVisitId, c =>
			!c.Taking || !c.Has( Facts.Vertical ) ? null
			: new PosCommandState( BookVisitId, c.Has( Facts.Visit ) ) )
	];
}

/// <summary>One provider offering: a service the provider offers at their own price, recorded on the provider's
/// employee entry as the <c>offerings</c> unknown field (<c>{serviceItemId, priceMinor, locationIds[]}</c>).</summary>
public sealed record ProviderOffering( string ServiceItemId, long? PriceMinor, IReadOnlyList<string> LocationIds );

/// <summary>Which source priced a visit ticket (<see cref="PosAppointmentCheckout.ResolvePrice"/>); None when none had a price.</summary>
public enum VisitPriceSource { Snapshot, Offering, Catalog, None }
