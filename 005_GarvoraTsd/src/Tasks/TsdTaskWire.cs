/*
 * Maps task kind and status enums to lowercase wire codes and back through two paired tables, and
 * turns server ISO date strings into epoch milliseconds. Every lookup scans its table linearly:
 * reverse lookups return null for unknown or null codes, while the forward Wire methods throw if
 * an enum value has no table entry.
 */
using System.Globalization;

namespace Garvora.Tsd.Tasks;

/// <summary>Проводной вид типа/статуса задачи ТСД — чистое отображение enum-ов в wire-коды и обратно.</summary>
public static class TsdTaskWire
{
	private static readonly (TsdTaskKind Kind, string Wire)[] Kinds =
		[(TsdTaskKind.Receipt, "receipt"), (TsdTaskKind.Recount, "recount"), (TsdTaskKind.Stocktake, "stocktake"), (TsdTaskKind.Picking, "picking"), (TsdTaskKind.Putaway, "putaway"), (TsdTaskKind.Transfer, "transfer"), (TsdTaskKind.Writeoff, "writeoff")];

	private static readonly (TsdTaskStatus Status, string Wire)[] Statuses =
		[(TsdTaskStatus.New, "new"), (TsdTaskStatus.Taken, "taken"), (TsdTaskStatus.InProgress, "in_progress"), (TsdTaskStatus.Done, "done"), (TsdTaskStatus.Cancelled, "cancelled")];

	public static string Wire(this TsdTaskKind k) => Kinds.First(x => x.Kind == k).Wire;
	public static string Wire(this TsdTaskStatus s) => Statuses.First(x => x.Status == s).Wire;
	/// <summary>
	/// Matching is exact and case-sensitive, so "Receipt" yields null and TsdTaskItem.Parse drops
	/// that task.
	/// </summary>
	public static TsdTaskKind? KindFromWire(string? s) { foreach (var (c, w) in Kinds) if (w == s) return c; return null; }
	public static TsdTaskStatus? StatusFromWire(string? s) { foreach (var (c, w) in Statuses) if (w == s) return c; return null; }

	/// <summary>Завершена (done/cancelled — действия недоступны).</summary>
	 public static bool IsClosed(this TsdTaskStatus s) => s is TsdTaskStatus.Done or TsdTaskStatus.Cancelled;

	/// <summary>Разбор ISO-даты/datetime в epoch-мс (дата → начало её суток по местному времени; невнятное → null).</summary>
	public static long? ParseIso(string? s)
	{
		if (string.IsNullOrEmpty(s)) return null;
		// AssumeUniversal reads an offset-less datetime as UTC; the length check sends a bare
		// ten-character yyyy-MM-dd to local midnight below even when TryParse succeeds.
		if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var full)
			&& s.Length > 10) return full.ToUnixTimeMilliseconds();
		// A longer string that failed the full parse still gets its first ten characters tried as
		// a date.
		if (s.Length >= 10 && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
			return new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUnixTimeMilliseconds();
		return null;
	}
}
