/*
 * Builds the data for taking a menu item off or back onto a location's stop-list. EndOfDayIso and
 * UntilFor work out an expiry for a stop that lasts until the end of today. UpdatesFor,
 * SignalBody, SignalPath and ChainIdOf assemble the update signal and the place it is stored.
 * PatchMenu and CategoryOf work on the cached menu, so the screen can show the change without
 * reloading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking
{
    // Стоп-лист пункта меню: тело сигнала, путь к нему и правка локального меню.
    public static class PosItemStop
    {
        // Конец текущего дня в часовом поясе точки, в UTC (yyyy-MM-ddTHH:mm:ss.fffZ).
        // Неизвестный пояс — UTC.
        public static string EndOfDayIso(string? timezone, long nowMs)
        {
            var tz = Zone(timezone);
            // Shifts the UTC instant into the point's local wall-clock time, so "today" is the
            // point's calendar day, not the server's.
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), tz);
            var end = new DateTime(local.Year, local.Month, local.Day, 23, 59, 59, 999, DateTimeKind.Unspecified);
            // The Unspecified kind makes the conversion read end as a time in tz. Example: in a
            // zone at UTC+3, the local end of day 23:59:59.999 becomes 20:59:59.999Z.
            return TimeZoneInfo.ConvertTimeToUtc(end, tz).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        static TimeZoneInfo Zone(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return TimeZoneInfo.Utc;
            // Only a missing or invalid zone falls back to UTC; any other exception from the
            // lookup propagates.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id.Trim()); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
        }

        /// <summary>
        /// Any mode other than StopToday gives null, and UpdatesFor then writes no "until".
        /// </summary>
        public static string? UntilFor(PosStopMode mode, string? timezone, long nowMs) =>
            mode == PosStopMode.StopToday ? EndOfDayIso(timezone, nowMs) : null;

        // ключ — locationId целиком; снятие со стопа — null
        public static JsonObject UpdatesFor(string locationId, bool unavailable, string? until = null)
        {
            if (string.IsNullOrWhiteSpace(locationId)) throw new ArgumentException("нет точки", nameof(locationId));
            JsonNode? val = null;
            if (unavailable)
            {
                val = new JsonObject();
                if (!string.IsNullOrWhiteSpace(until)) val["until"] = until!;
            }
            // Example stop: {"stoplistByLocation":{"loc1":{"until":"…Z"}}}; a return writes null
            // under the same key.
            return new JsonObject { ["stoplistByLocation"] = new JsonObject { [locationId] = val } };
        }

        // Категория пишется, только если известна.
        public static JsonObject SignalBody(string itemId, string? categoryId, JsonObject updates,
            long nowMs, string chainId)
        {
            var b = new JsonObject { ["itemId"] = itemId };
            if (!string.IsNullOrWhiteSpace(categoryId)) b["categoryId"] = categoryId!;
            // A JsonNode can have only one parent, so updates must not already belong to another
            // JSON tree.
            b["updates"] = updates;
            b["timestamp"] = nowMs;
            // The same instant is sent twice: as Unix milliseconds and as a UTC ISO string.
            b["updatedAt"] = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime
                .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            b["chainId"] = chainId;
            return b;
        }

        // ownerId идёт в путь — пустой или со слешем отвергаем
        public static string SignalPath(string ownerId, string signalId)
        {
            if (string.IsNullOrWhiteSpace(ownerId) || ownerId.Contains('/')) throw new ArgumentException("плохой ownerId", nameof(ownerId));
            return $"users/{ownerId}/menu-items/{signalId}.menu-item.update.json";
        }

        // id цепочки — всё после первого «_», без «_» — id целиком.
        public static string ChainIdOf(string signalId)
        {
            var i = signalId.IndexOf('_');
            // Example: "abc_def_ghi" gives "def_ghi", and "abc" stays "abc".
            return i < 0 ? signalId : signalId[(i + 1)..];
        }

        // Категории нет в локальном кэше — null, сигнал уходит без категории.
        public static string? CategoryOf(TakingUi ui, string itemId) =>
            ui.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == itemId))?.Id is { Length: > 0 } id ? id : null;

        public static TakingUi PatchMenu(TakingUi ui, string itemId, bool stopped)
        {
            // Only categories that contain the item are rebuilt; the rest are reused as they are.
            // Every copy of the item gets the new flag.
            List<CdnCategory> Map(IReadOnlyList<CdnCategory> cats) =>
                cats.Select(c => c.Items.Any(i => i.Id == itemId)
                    ? c with { Items = c.Items.Select(i => i.Id == itemId ? i with { Stoplist = stopped } : i).ToList() }
                    : c).ToList();
            // Both category lists are patched so the two views agree; the ui passed in is not
            // modified.
            return ui with { Categories = Map(ui.Categories), CategoryNodes = Map(ui.CategoryNodes) };
        }

        /// <summary>
        /// Example: "Борщ: stoplist=on" for a stop with no expiry, or the until timestamp when one
        /// is set.
        /// </summary>
        public static string RiskDetail(string name, PosStopMode mode, string? until) =>
            name + ": stoplist=" + (mode == PosStopMode.Return ? "off" : until ?? "on");
    }
}
