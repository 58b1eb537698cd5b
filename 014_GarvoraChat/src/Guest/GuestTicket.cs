using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Chat.Guest
{
	/// Guest-facing ticket states, as derived by <see cref="GuestTicketLogic.GuestState"/>.
	public static class GuestTicketState
	{
		public const string Received   = "received";
		public const string InProgress = "in-progress";
		public const string Waiting    = "waiting";
		public const string Resolved   = "resolved";
		public const string Closed     = "closed";
	}

	/// Where this thread's ticket came from.
	public static class GuestTicketSource
	{
		public const string Widget     = "widget";
		public const string Storefront = "storefront";
		public const string EmailLink  = "email-link";
		public const string Operator   = "operator";
	}

	/// Tone of a ticket's status chip, see <see cref="GuestTicketLogic.Tone"/>.
	public enum GuestTicketTone { Active, Waiting, Done }

	/// Rejection from <see cref="GuestTicketLogic.Validate"/>, naming the field so the
	/// UI can point at it.
	public sealed record GuestTicketError( string Code, string Field = "" );

	/// What the pane's draft becomes, in the shape sent to the server: a `kind` with
	/// no `id` drops the ref, and field values clamp to `500`.
	public sealed record GuestTicketPayload
	{
		public string Subject { get; init; } = "";
		public string Category { get; init; } = "";
		public GuestTicketRef Ref { get; init; } = null;
		public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
	}

	public static class GuestTicketLogic
	{
		/// <summary>
		/// Bot is not among the statuses offered here.
		/// </summary>
		public static readonly IReadOnlyList<string> Statuses = new[] { "open", "pending", "resolved" };

		public const string CategoryOther = "__other";
		public const int SubjectMax = 140;
		public const int FieldsMax = 10;
		public const int FieldValueMax = 500;
		public const int RefIdMax = 120;
		public const int RefLabelMax = 120;

		/// The ticket the pane should show, falling back to the inbox row's snapshot;
		/// `null` when there is none.
		public static GuestChatTicket? Active( GuestConversation? conv, GuestInboxEntry? entry )
		{
			// A ticket on the loaded conversation wins over the inbox row's snapshot.
			if ( conv?.Ticket is { } ticket ) return ticket;
			var inbox = entry?.Ticket;
			if ( inbox is null ) return null;
			// The snapshot carries only the ref kind, so this ref has no id and RefWebPath returns
			// null for it.
			return new GuestChatTicket
			{
				Number = inbox.Number,
				Display = inbox.Display,
				Subject = inbox.Subject,
				Category = inbox.Category,
				Ref = inbox.RefKind.Length > 0 ? new GuestTicketRef { Kind = inbox.RefKind } : null,
			};
		}

		/// The block title with the ticket's display number, then its subject.
		public static string Title( GuestChatTicket t, string blockTitle )
			=> string.Join( " · ", new[] { ( blockTitle + " " + t.Display ).Trim(), t.Subject.Trim() }
				.Where( x => x.Length > 0 ) );

		/// <summary>
		/// Status is checked before assignee and replies. A resolved thread reads as Closed once
		/// ReopenUntil has passed, is missing or cannot be parsed.
		/// </summary>
		public static string GuestState( GuestConversation conv, long nowMs )
		{
			if ( conv.Status == GuestChatStatus.Pending ) return GuestTicketState.Waiting;
			if ( conv.Status == GuestChatStatus.Resolved )
				return GuestInboxLogic.ParseIsoMs( conv.Ticket?.ReopenUntil ) is long until && nowMs < until
					? GuestTicketState.Resolved
					: GuestTicketState.Closed;
			// An assignee alone counts as in progress, even before any reply.
			if ( conv.Assignee.Trim().Length > 0 ) return GuestTicketState.InProgress;
			// Drafts and sends still pending do not count as a reply.
			return conv.Messages.Any( m => m.Type == GuestMessageType.Outgoing && !m.IsDraft && !m.IsPending )
				? GuestTicketState.InProgress
				: GuestTicketState.Received;
		}

		/// <summary>
		/// Open, bot and any unknown status all get the Active tone.
		/// </summary>
		public static GuestTicketTone Tone( string status ) => status switch
		{
			GuestChatStatus.Resolved => GuestTicketTone.Done,
			GuestChatStatus.Pending => GuestTicketTone.Waiting,
			_ => GuestTicketTone.Active,
		};

		public static GuestSupportCategory? ResolveCategory( string? id, IReadOnlyList<GuestSupportCategory> categories )
			=> string.IsNullOrEmpty( id ) ? null : categories.FirstOrDefault( c => c.Id == id );

		/// <summary>
		/// A known category with an empty name also falls back to otherLabel.
		/// </summary>
		public static string CategoryName( string? id, IReadOnlyList<GuestSupportCategory> categories, string otherLabel )
			=> ResolveCategory( id, categories )?.Name is { Length: > 0 } name ? name : otherLabel;

		/// Renders one ticket as the header's chip, skipping empty parts.
		public static string ChipTitle( GuestInboxTicket ticket, string categoryName, string statusLabel )
			=> string.Join( " · ", new[] { ticket.Display, ticket.Subject, categoryName, statusLabel }
				.Where( s => !string.IsNullOrEmpty( s ) ) );

		/// `CategoryOther` matches tickets with no category or one not in `knownIds`.
		public static bool MatchesCategory( GuestInboxEntry entry, string? filter,
			IReadOnlySet<string>? knownIds = null )
		{
			if ( string.IsNullOrEmpty( filter ) ) return true;
			var ticket = entry.Ticket;
			if ( ticket is null ) return false;
			var id = ticket.Category;
			// With no knownIds, only tickets without a category match Other.
			if ( filter == CategoryOther ) return id.Length == 0 || ( knownIds is not null && !knownIds.Contains( id ) );
			return id == filter;
		}

		/// Searches what the row shows, plus the ticket's display, subject and number.
		public static bool MatchesSearch( GuestInboxEntry entry, string? query )
		{
			// The needle is lowercased once, and each value is lowercased before the ordinal
			// compare.
			var needle = ( query ?? "" ).Trim().ToLowerInvariant();
			if ( needle.Length == 0 ) return true;
			var ticket = entry.Ticket;
			var values = new[]
			{
				entry.Visitor.Name, entry.Visitor.Phone, entry.Visitor.Email, entry.Visitor.VisitorId,
				entry.LastMessage, entry.ConversationId, ticket?.Display ?? "", ticket?.Subject ?? "",
			};
			if ( values.Any( v => v.ToLowerInvariant().Contains( needle, StringComparison.Ordinal ) ) ) return true;
			if ( ticket is null ) return false;
			// "#42", "# 42" and "42" all match any ticket number containing 42, such as 1423.
			var m = NumberQuery.Match( needle );
			return m.Success && ticket.Number.ToString( CultureInfo.InvariantCulture ).Contains( m.Groups[1].Value, StringComparison.Ordinal );
		}

		public static string RefText( GuestTicketRef r )
			=> r.Label.Trim() is { Length: > 0 } label ? label : r.Id;

		/// The web path for a ref, `null` when there is no route. The room path needs
		/// a verified ref.
		public static string? RefWebPath( GuestTicketRef? r, string lang, string locationId )
		{
			var id = (r?.Id ?? "").Trim();
			if ( r is null || id.Length == 0 ) return null;
			var q = lang == "" ? "/" : "/" + lang;
			var location = locationId.Length > 0 ? "location=" + Uri.EscapeDataString( locationId ) + "&" : "";
			switch ( r.Kind )
			{
				case "order":
					// An id that already has a dot is kept as it is; otherwise "A12" at location
					// "L1" becomes "A12.L1".
					var fileId = id.Contains( '.' ) || locationId.Length == 0 ? id : id + "." + locationId;
					return q + "/orders?modal=" + Modal( "order", fileId );
				case "appointment": return q + "/appointments?" + location + "modal=" + Modal( "rsv", id );
				// This route ignores the id and opens the reservations list.
				case "reservation": return q + "/tables?" + location + "modal=reservations";
				// An unverified room ref falls through to null.
				case "room" when r.Verified: return q + "/tables?" + location + "tab=calendar&modal=" + Modal( "pms-reservation", id );
			}
			return null;
		}
		/// <summary>
		/// Percent is escaped before tilde so the tilde separator stays unambiguous; "a~b" becomes
		/// "a%7Eb" before the outer escape.
		/// </summary>
		private static string Modal( string key, string id )
			=> Uri.EscapeDataString( key + "~" + id.Replace( "%", "%25", StringComparison.Ordinal ).Replace( "~", "%7E", StringComparison.Ordinal ) );

		/// Seeds the editor from a ticket snapshot.
		public static GuestTicketDraft DraftFrom( GuestChatTicket? ticket, IReadOnlyList<GuestSupportCategory> categories )
			=> ticket is null ? new GuestTicketDraft() : new GuestTicketDraft
			{
				Subject = ticket.Subject,
				Category = ResolveCategory( ticket.Category, categories )?.Id ?? "",
				Fields = new Dictionary<string, string>( ticket.Fields ),
				RefKind = ticket.Ref?.Kind ?? "",
				RefId = ticket.Ref?.Id ?? "",
				RefLabel = ticket.Ref?.Label ?? "",
			};

		/// <summary>
		/// Once a ref id is typed, its kind is kept; otherwise the category's default kind applies.
		/// An unknown category clears Category.
		/// </summary>
		public static GuestTicketDraft WithCategory( GuestTicketDraft draft, string categoryId, IReadOnlyList<GuestSupportCategory> categories )
		{
			var category = ResolveCategory( categoryId, categories );
			return draft with
			{
				Category = category?.Id ?? "",
				RefKind = draft.RefId.Trim().Length > 0 ? draft.RefKind : ( category?.RefKind is { Length: > 0 } k ? k : draft.RefKind ),
			};
		}

		public static IReadOnlyList<GuestSupportCategoryField> DraftFields( GuestTicketDraft draft, IReadOnlyList<GuestSupportCategory> categories )
			=> ResolveCategory( draft.Category, categories )?.Fields ?? Array.Empty<GuestSupportCategoryField>();

		/// Subject is checked only when `requireSubject` is set; required fields must be
		/// filled, select fields must hold one of their options, and a ref label with
		/// no id is rejected.
		public static GuestTicketError? Validate( GuestTicketDraft draft, IReadOnlyList<GuestSupportCategory> categories, bool requireSubject = false )
		{
			// The subject is collapsed first, so a whitespace-only subject fails.
			if ( requireSubject && OneLine( draft.Subject, SubjectMax ).Length == 0 ) return new GuestTicketError( "subject_required" );
			foreach ( var field in DraftFields( draft, categories ) )
			{
				// A field missing from the draft counts as empty.
				var v = ( draft.Fields.TryGetValue( field.Id, out var s ) ? s : "" ).Trim();
				if ( v.Length == 0 ) { if ( field.Required ) return new GuestTicketError( "field_required", field.Id ); continue; }
				// A select field with no options accepts any value.
				if ( field.Kind == "select" && field.Options.Count > 0 && !field.Options.Contains( v ) )
					return new GuestTicketError( "bad_field", field.Id );
			}
			// Only a label with no id is rejected; a kind with no id and no label passes, and
			// Payload drops it.
			return draft.RefKind.Length > 0 && draft.RefId.Trim().Length == 0 && draft.RefLabel.Trim().Length > 0 ? new GuestTicketError( "bad_ref" ) : null;
		}

		/// Blank values drop out, values clamp to `500`, at most ten are sent, and a
		/// `kind` with no `id` drops the ref.
		public static GuestTicketPayload Payload( GuestTicketDraft draft, IReadOnlyList<GuestSupportCategory> categories )
		{
			var category = ResolveCategory( draft.Category, categories );
			var fields = new Dictionary<string, string>();
			// Only fields declared by the category are sent; other draft keys drop out.
			foreach ( var field in category?.Fields ?? Array.Empty<GuestSupportCategoryField>() )
			{
				var v = ( draft.Fields.TryGetValue( field.Id, out var s ) ? s : "" ).Trim();
				// The value is trimmed before clamping, so a clamped value is never blank.
				if ( v.Length > FieldValueMax ) v = v[..FieldValueMax];
				if ( v.Length == 0 ) continue;
				fields[field.Id] = v;
				// The cap counts kept fields only; blank ones do not use a slot.
				if ( fields.Count >= FieldsMax ) break;
			}
			GuestTicketRef? r = null;
			var refId = OneLine( draft.RefId, RefIdMax );
			// A kind outside GuestTicketRefKind.All drops the ref.
			if ( draft.RefKind.Length > 0 && refId.Length > 0 && GuestTicketRefKind.All.Contains( draft.RefKind ) )
				r = new GuestTicketRef { Kind = draft.RefKind, Id = refId, Label = OneLine( draft.RefLabel, RefLabelMax ) };
			return new GuestTicketPayload
			{
				Subject = OneLine( draft.Subject, SubjectMax ),
				Category = category?.Id ?? "",
				Ref = r,
				Fields = fields,
			};
		}

		/// Returns a copy with the ticket edited — subject and ref as typed, and the ref
		/// `Verified` carried only while it is unchanged.
		public static GuestChatTicket Apply( GuestChatTicket ticket, GuestTicketPayload p )
		{
			// Verification survives only when the old ref was verified with the same kind and id;
			// a label change keeps it.
			var sameRef = p.Ref is { } a && ticket.Ref is { } b && b.Verified && b.Kind == a.Kind && b.Id == a.Id;
			return ticket with
			{
				// An empty subject keeps the one we have.
				Subject = p.Subject.Length > 0 ? p.Subject : ticket.Subject,
				Category = p.Category,
				Ref = p.Ref is { } r ? ( sameRef ? r with { Verified = true } : r ) : null,
				Fields = p.Fields,
			};
		}

		/// <summary>
		/// The inbox snapshot stores only the ref kind.
		/// </summary>
		public static GuestInboxTicket Apply( GuestInboxTicket ticket, GuestTicketPayload p )
			=> ticket with { Subject = p.Subject.Length > 0 ? p.Subject : ticket.Subject, Category = p.Category, RefKind = p.Ref?.Kind ?? "" };

		/// Did the pane actually change something? `Modified` is not compared.
		public static bool SameEdit( GuestChatTicket? a, GuestChatTicket? b )
		{
			// Two nulls are equal; one null against a ticket is a change.
			if ( a is null || b is null ) return a is null && b is null;
			return a.Subject == b.Subject
			    && a.Category == b.Category
			    && ( a.Ref?.Kind ?? "" ) == ( b.Ref?.Kind ?? "" )
			    && ( a.Ref?.Id ?? "" ) == ( b.Ref?.Id ?? "" )
			    && ( a.Ref?.Label ?? "" ) == ( b.Ref?.Label ?? "" )
			    && a.Fields.Count == b.Fields.Count && a.Fields.All( kv => b.Fields.TryGetValue( kv.Key, out var v ) && v == kv.Value );
		}

		/// Whitespace collapsed and clamped to `max`.
		private static string OneLine( string? v, int max )
		{
			// Newlines count as whitespace, so multi-line input becomes one line before the clamp.
			var s = Regex.Replace( v ?? "", @"\s+", " " ).Trim();
			return s.Length > max ? s[..max] : s;
		}

		private static readonly Regex NumberQuery = new( @"^#?\s*(\d+)$", RegexOptions.CultureInvariant );
	}
}
