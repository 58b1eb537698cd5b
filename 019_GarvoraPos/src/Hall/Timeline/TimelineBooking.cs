/*
 * Booking and editing helpers for reservations on the hall timeline. Validate checks a draft's
 * fields and then table conflicts through Overlaps, and Input turns a valid draft into a
 * new-reservation request. Editing runs as a cycle: DraftOf builds a draft from a reservation,
 * EditPatch diffs the draft against the original into a JSON object of changed fields, ApplyEdit
 * applies that patch to a local copy, and RollbackEdit reverts only the patched fields. Blank
 * makes whitespace-only phone and comment values count as absent throughout.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Timeline;

public static class TimelineBooking
{
	public static IReadOnlyList<int> Durations { get; } = [60, 90, 120, 180, 240];

	public static IReadOnlyList<string> EditFields { get; } =
		["start", "durationMinutes", "partySize", "name", "phone", "comment"];

	public static bool Overlaps(
		IEnumerable<Reservation> reservations,
		string tableId,
		long startMs,
		int durationMinutes,
		string? excludeId = null
	)
	{
		// An empty table id means no table, so no conflict is reported. A non-positive duration is
		// checked as 120 minutes.
		if (string.IsNullOrEmpty(tableId))
		{
			return false;
		}

		return HallLogic.TableOverlaps(
			reservations,
			null,
			tableId,
			ReservationTimeline.Iso(startMs),
			durationMinutes > 0 ? durationMinutes : 120,
			excludeId
		);
	}

	public static TimelineDraftError Validate(
		TimelineDraft d,
		IEnumerable<Reservation> reservations,
		string? excludeId = null
	)
	{
		// Checks run in order and the first failure is returned. Both bounds are inclusive: party
		// size 1 to 50, duration 30 to 600 minutes.
		if (string.IsNullOrWhiteSpace(d.Name))
		{
			return TimelineDraftError.NameRequired;
		}

		if (d.PartySize is < 1 or > 50)
		{
			return TimelineDraftError.BadParty;
		}

		if (d.DurationMinutes is < 30 or > 600)
		{
			return TimelineDraftError.BadDuration;
		}

		return Overlaps(reservations, d.TableId, d.StartMs, d.DurationMinutes, excludeId)
			? TimelineDraftError.Overlap
			: TimelineDraftError.None;
	}

	public static NewReservationInput Input(TimelineDraft d) => new(
		Start: ReservationTimeline.Iso(d.StartMs),
		DurationMinutes: d.DurationMinutes,
		PartySize: d.PartySize,
		Name: d.Name.Trim(),
		Phone: Blank(d.Phone),
		Comment: Blank(d.Comment),
		CodeId: string.IsNullOrEmpty(d.TableId) ? null : d.TableId,
		TableLabel: string.IsNullOrEmpty(d.TableId) ? null : d.TableName
	);

	/// <summary>
	/// Returns false when the start cannot be parsed. The reservation's own id is excluded so it
	/// does not collide with itself.
	/// </summary>
	public static bool CanMoveTo(
		Reservation r,
		string tableId,
		IEnumerable<Reservation> reservations
	) => HallLogic.ParseIsoMillis(r.Start) is { } s
		&& !Overlaps(reservations, tableId, s, r.DurationMinutes, r.Id);

	public static bool Editable(Reservation r) => !HallPanelLogic.IsFinished(r.Status);

	/// <summary>
	/// An unparsable start becomes 0 and a missing table becomes "", which Overlaps treats as no
	/// table.
	/// </summary>
	public static TimelineDraft DraftOf(Reservation r, string? tableName) => new(
		TableId: r.CodeId ?? "",
		TableName: tableName,
		StartMs: HallLogic.ParseIsoMillis(r.Start) ?? 0L,
		DurationMinutes: r.DurationMinutes > 0 ? r.DurationMinutes : 120,
		PartySize: r.PartySize,
		Name: r.Name,
		Phone: r.Phone,
		Comment: r.Comment
	);

	public static JsonObject? EditPatch(Reservation initial, TimelineDraft d)
	{
		var p = new JsonObject();
		// Starts are compared to the whole minute, so 12:00:10 and 12:00:50 count as unchanged. An
		// unparsable original start always puts the start into the patch.
		if (HallLogic.ParseIsoMillis(initial.Start) is not { } orig
			|| orig / 60000 != d.StartMs / 60000)
		{
			p["start"] = ReservationTimeline.Iso(d.StartMs);
		}

		if (d.DurationMinutes != initial.DurationMinutes)
		{
			p["durationMinutes"] = d.DurationMinutes;
		}

		if (d.PartySize != initial.PartySize)
		{
			p["partySize"] = d.PartySize;
		}

		var name = d.Name.Trim();
		// A blank name is never sent, so an edit cannot clear the name.
		if (name.Length > 0 && name != initial.Name)
		{
			p["name"] = name;
		}

		// Null and whitespace both compare as "". A cleared phone or comment is sent as "" rather
		// than left out, so ApplyEdit can clear it.
		if ((Blank(d.Phone) ?? "") != (initial.Phone ?? ""))
		{
			p["phone"] = Blank(d.Phone) ?? "";
		}

		if ((Blank(d.Comment) ?? "") != (initial.Comment ?? ""))
		{
			p["comment"] = Blank(d.Comment) ?? "";
		}

		// Null signals that nothing changed.
		return p.Count > 0 ? p : null;
	}

	public static Reservation ApplyEdit(Reservation r, JsonObject patch)
	{
		var n = r;
		if (patch["start"]?.GetValue<string>() is { } st)
		{
			n = n with { Start = st };
		}

		if (patch["durationMinutes"] is { } du)
		{
			n = n with { DurationMinutes = du.GetValue<int>() };
		}

		if (patch["partySize"] is { } ps)
		{
			n = n with { PartySize = ps.GetValue<int>() };
		}

		if (patch["name"]?.GetValue<string>() is { } nm)
		{
			n = n with { Name = nm };
		}

		// ContainsKey rather than a value test lets an "" value clear the field to null through
		// Blank.
		if (patch.ContainsKey("phone"))
		{
			n = n with { Phone = Blank(patch["phone"]?.GetValue<string>()) };
		}

		if (patch.ContainsKey("comment"))
		{
			n = n with { Comment = Blank(patch["comment"]?.GetValue<string>()) };
		}

		return n;
	}

	public static Reservation RollbackEdit(
		Reservation current,
		Reservation before,
		JsonObject patch
	)
	{
		// Only the fields named in the patch revert to their pre-edit values. Every other field
		// keeps its value from current.
		var n = current;
		if (patch.ContainsKey("start"))
		{
			n = n with { Start = before.Start };
		}

		if (patch.ContainsKey("durationMinutes"))
		{
			n = n with { DurationMinutes = before.DurationMinutes };
		}

		if (patch.ContainsKey("partySize"))
		{
			n = n with { PartySize = before.PartySize };
		}

		if (patch.ContainsKey("name"))
		{
			n = n with { Name = before.Name };
		}

		if (patch.ContainsKey("phone"))
		{
			n = n with { Phone = before.Phone };
		}

		if (patch.ContainsKey("comment"))
		{
			n = n with { Comment = before.Comment };
		}

		return n;
	}

	private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
