/*
 * Turns a free-typed address into a coordinate using the Nominatim search service.
 * NormalizeAddress rewrites Russian-style addresses into a compact form, and SearchUrl builds the
 * query URL. ForwardAsync sends each query through a caller-supplied get function, trying the
 * normalized text first and the typed text second, and passes every response to ParseHit. HttpGet
 * is one such get function built over an HttpClient; any function with the same signature can
 * stand in for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking
{
    // Геокодинг адреса через публичный Nominatim.
    //
    // Фетч снаружи: класс чистый, запрос отдаётся функцией get — HttpGet ниже её и строит.
    public static partial class PosGeocoder
    {
        const string Nominatim = "https://nominatim.openstreetmap.org";
        const double ViewboxDeg = 0.5;
        /// <summary>
        /// Spacing is enforced only between the attempts of one ForwardAsync call; separate or
        /// concurrent calls are not throttled against each other.
        /// </summary>
        static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(1); // лимит публичного Nominatim — 1 rps

        const RegexOptions Ru = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // Суффикс квартиры/офиса/подъезда/этажа и т. п. уходит из строки целиком, вместе с номером;
        // «дом»/«д.» снимается, корпус/строение/литера склеиваются с номером.
        [GeneratedRegex(@"(^|[\s,;])(?:квартиры|квартира|кв|офиса|офис|оф|подъезда|подъезд|под|этажа|этаж|эт|домофона|домофон|код|комната|комн|помещение|пом)[.:]?(?=[\s\d№]|$)(?:\s*№?\s*\d[\dа-яё\-/]*)?", Ru)]
        private static partial Regex SubunitRe();
        [GeneratedRegex(@"(^|[\s,;])(?:дом|д)\.?\s*(?=\d)", Ru)]
        private static partial Regex HouseRe();
        [GeneratedRegex(@"(^|[\s,;])(?:владение|вл)\.?\s*(?=\d)", Ru)]
        private static partial Regex OwnershipRe();
        /// <summary>
        /// Example: "12, корп. 3" becomes "12 к3"; the lookahead refuses a block number that runs
        /// on into more letters or digits.
        /// </summary>
        [GeneratedRegex(@"(\d[а-яё]?)\s*,?\s*(?:корпус|корп|к)\.?\s*(\d+[а-яё]?)(?![а-яё\d])", Ru)]
        private static partial Regex BlockRe();
        [GeneratedRegex(@"(\d[а-яё]?)\s*,?\s*(?:строение|стр|с)\.?\s*(\d+[а-яё]?)(?![а-яё\d])", Ru)]
        private static partial Regex BuildingRe();
        [GeneratedRegex(@"(\d)\s*,?\s*(?:литера|лит)\.?\s*([а-яё])(?![а-яё\d])", Ru)]
        private static partial Regex LetterRe();
        [GeneratedRegex("[а-яё]", Ru)]
        private static partial Regex CyrillicRe();

        /// <summary>
        /// Example trace: "ул. Ленина, д. 5, корп. 2, кв. 10" loses " кв. 10", then "д. ", gets "5
        /// к2", and the trailing ", " is trimmed, giving "ул. Ленина, 5 к2".
        /// </summary>
        public static string NormalizeAddress(string? address)
        {
            var s = (address ?? "").Trim();
            // Адрес без кириллицы не трогаем.
            if (!CyrillicRe().IsMatch(s)) return s;
            // $1 puts back the separator that stood before the removed part, so the neighbouring
            // words stay apart.
            s = SubunitRe().Replace(s, "$1");
            s = HouseRe().Replace(s, "$1");
            // "владение 7" becomes "вл7": unlike the house word, the marker is kept and joined to
            // the number.
            s = OwnershipRe().Replace(s, "$1вл");
            s = BlockRe().Replace(s, "$1 к$2");
            s = BuildingRe().Replace(s, "$1 с$2");
            // The letter is glued to the number and uppercased: "10 лит. а" becomes "10А".
            s = LetterRe().Replace(s, m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
            s = Regex.Replace(s, @"\s+", " ");
            // A run such as ", , ;" left by removed parts collapses into its first separator plus
            // one space.
            s = Regex.Replace(s, @"\s*([,;])\s*(?:[,;]\s*)+", "$1 ");
            s = Regex.Replace(s, @"\s*,\s*", ", ");
            return Regex.Replace(s, @"^[\s,;]+|[\s,;]+$", "");
        }

        /// <summary>
        /// Ordinal comparison of the normalized forms; null, empty and blank inputs all normalize
        /// to "" and so compare equal.
        /// </summary>
        public static bool SameAddress(string? a, string? b) => NormalizeAddress(a) == NormalizeAddress(b);

        // Код страны уходит в countrycodes в нижнем регистре.
        public static string SearchUrl(string q, string? countryCode, GeoPoint? near)
        {
            var qs = new List<string>
            {
                "q=" + Uri.EscapeDataString(q),
                "format=json",
                "limit=1",
            };
            var cc = countryCode?.Trim();
            if (!string.IsNullOrEmpty(cc)) qs.Add("countrycodes=" + Uri.EscapeDataString(cc.ToLowerInvariant()));
            // A point with a NaN or infinite coordinate adds no viewbox; the search then runs
            // unbounded.
            if (near != null && double.IsFinite(near.Lat) && double.IsFinite(near.Lng))
            {
                // viewbox: left, top, right, bottom — квадрат ±ViewboxDeg вокруг точки.
                var d = ViewboxDeg;
                // Example: near lat 55, lng 37 gives "36.5,55.5,37.5,54.5"; invariant culture
                // keeps the decimal point whatever the machine locale.
                var box = string.Join(",", new[]
                {
                    (near.Lng - d).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (near.Lat + d).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (near.Lng + d).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (near.Lat - d).ToString(System.Globalization.CultureInfo.InvariantCulture),
                });
                qs.Add("viewbox=" + Uri.EscapeDataString(box));
            }
            return Nominatim + "/search?" + string.Join("&", qs);
        }

        // Первый результат ответа; пустой массив, кривой JSON или нечисловые координаты — null.
        public static GeoPoint? ParseHit(string? json)
        {
            try
            {
                // Null or empty input makes Parse throw JsonException, caught below; the literal
                // null parses to no node and fails the array test.
                if (JsonNode.Parse(json ?? "") is not JsonArray arr || arr.Count == 0) return null;
                if (arr[0] is not JsonObject hit) return null;
                // Both lat and lon must read as finite numbers, otherwise the hit counts as no
                // result.
                return ReadDouble(hit["lat"]) is { } la && ReadDouble(hit["lon"]) is { } lo ? new GeoPoint(la, lo) : null;
            }
            catch (JsonException) { return null; }
        }

        public static async Task<GeoPoint?> ForwardAsync(
            Func<string, CancellationToken, Task<string>> get, string address,
            string? countryCode, GeoPoint? near, CancellationToken ct = default)
        {
            var typed = (address ?? "").Trim();
            if (typed.Length == 0) return null;
            var norm = NormalizeAddress(typed);
            // Сначала нормализованный адрес, если он отличается, потом — как введён.
            var attempts = norm.Length > 0 && norm != typed ? new[] { norm, typed } : new[] { typed };
            // Между запросами — не меньше MinInterval.
            DateTimeOffset? last = null;
            foreach (var q in attempts)
            {
                // Cancellation, including during the Task.Delay wait, ends the whole lookup with
                // null instead of throwing; any other failure falls through to the next attempt.
                try
                {
                    // Example: if the first request started 300 ms ago, the second waits about 700
                    // ms.
                    if (last is { } at) { var away = MinInterval - (DateTimeOffset.UtcNow - at); if (away.Ticks > 0) await Task.Delay(away, ct).ConfigureAwait(false); }
                    // Stamped before the request, so the interval is measured between request
                    // starts, not from the end of the previous response.
                    last = DateTimeOffset.UtcNow;
                    // A null body from HttpGet on a non-success status parses to null here, so the
                    // loop moves on to the next query.
                    if (ParseHit(await get(SearchUrl(q, countryCode, near), ct).ConfigureAwait(false)) is { } g) return g;
                }
                catch (OperationCanceledException) { return null; }
                catch (Exception) { /* следующая попытка или null */ }
            }
            return null;
        }

        public static Func<string, CancellationToken, Task<string>> HttpGet(HttpClient http, string language = "en") =>
            async (url, ct) =>
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Headers are set on each request message, so a shared HttpClient's default
                // headers are left untouched.
                req.Headers.TryAddWithoutValidation("Accept-Language", language);
                // User-Agent обязателен — без него Nominatim режет запрос.
                req.Headers.TryAddWithoutValidation("User-Agent", "GarvoraPOS/1.0");
                using var res = await http.SendAsync(req, ct).ConfigureAwait(false);
                // A non-success status yields null instead of an exception, although the
                // delegate's declared result is a non-null string.
                return res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false) : null;
            };

        internal static double? ReadDouble(JsonNode? n)
        {
            var s = n?.ToString();
            // Works whether the coordinate arrives as a JSON string or a number; the finite check
            // rejects "NaN" and "Infinity", which TryParse would otherwise accept.
            return s != null && double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
        }
    }
}
