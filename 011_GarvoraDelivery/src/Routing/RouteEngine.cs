using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using static Garvora.Delivery.Format.DeliveryFormat;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Routing;

/// <summary>
/// Draw the route the rider takes. Points in; coordinates for the map, distance and clock time out.
/// Uses an OSRM routing server (the public one by default).
///
/// DEGRADES, DOES NOT FABRICATE: on any failure return null and leave the map as it is.
/// </summary>
public sealed class RouteEngine
{
    private readonly HttpClient _http;
    private readonly string _base;

    // A dead server must not stall the caller that awaits the route.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public RouteEngine(HttpClient http, string? osrmBase = null)
    {
        _http = http;
        _base = (osrmBase ?? "https://router.project-osrm.org").TrimEnd('/');
    }

    /// <summary>
    /// Two or more points: with optimisation and three or more points the OSRM trip service is used
    /// (first stop fixed, no round trip); otherwise the plain route. Null on any failure.
    /// </summary>
    public async Task<RouteResult?> RouteAsync(
        IReadOnlyList<LatLng> points, bool optimize, CancellationToken ct = default)
    {
        // A route needs at least two points; fewer returns null without a request.
        if (points.Count < 2)
        {
            return null;
        }

        // A trip over two points has nothing to reorder, so it only starts at three.
        var useTrip = optimize && points.Count >= 3;
        var url = BuildUrl(points, useTrip, _base);

        // Linked so either the caller or the 15 s timeout cancels; only the timeout is turned into
        // null below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            using var resp = await _http.GetAsync(url, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var raw = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // stops is points.Count - 1 because the first point is the rider's fix, not a drop.
            return Parse(raw, useTrip, points.Count - 1);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public static string BuildUrl(IReadOnlyList<LatLng> points, bool useTrip, string? osrmBase = null)
    {
        var b = (osrmBase ?? "https://router.project-osrm.org").TrimEnd('/');
        // OSRM order is lng,lat.
        var coords = string.Join(";", points.Select(p => Coord(p.Lng) + "," + Coord(p.Lat)));
        return useTrip
            ? b + "/trip/v1/driving/" + coords
              + "?source=first&roundtrip=false&geometries=geojson&overview=full"
            : b + "/route/v1/driving/" + coords
              + "?geometries=geojson&overview=full";
    }

    public static RouteResult? Parse(string raw, bool useTrip, int stops)
    {
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject o
                || Content(o["code"]) != "Ok")
            {
                return null;
            }

            if ((useTrip ? o["trips"] : o["routes"]) is not JsonArray arr || arr.Count == 0
                || arr[0] is not JsonObject first
                || first["geometry"] is not JsonObject geom
                || geom["coordinates"] is not JsonArray coords)
            {
                return null;
            }

            var path = new List<LatLng>(coords.Count);
            foreach (var c in coords)
            {
                if (c is JsonArray pair && pair.Count >= 2 && Num(pair[0]) is { } x && Num(pair[1]) is { } y)
                {
                    // Coordinates arrive as [lng, lat] and are swapped into LatLng(lat, lng);
                    // malformed pairs are skipped.
                    path.Add(new LatLng(y, x));
                }
            }

            // OSRM reports metres and SECONDS; shown as KM and MINUTES.
            var km = (double?)Num(first["distance"]) / 1000 ?? 0;
            // Truncated toward zero, e.g. 359 s gives 5 minutes; a missing duration gives 0.
            var minutes = (int)((double?)Num(first["duration"]) / 60 ?? 0);

            // A trip re-orders the stops: each waypoint's waypoint_index is its position in the trip
            // (falling back to its input position). Stop 0 is the rider's fix and is left out; the
            // remaining stops become drop indexes in trip order.
            IReadOnlyList<int>? order = null;
            if (useTrip && o["waypoints"] is JsonArray wps)
            {
                // Example: waypoint_index values [0, 2, 1] drop input 0 and order inputs 2 then 1,
                // giving drop indexes [1, 0].
                order = wps
                    .Select((wp, inputIndex) =>
                        (InputIndex: inputIndex, At: Int((wp as JsonObject)?["waypoint_index"]) ?? inputIndex))
                    .Where(x => x.InputIndex != 0)
                    .OrderBy(x => x.At)
                    .Select(x => x.InputIndex - 1)
                    .ToList();
            }

            return new RouteResult(path, km, minutes, stops, order);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Non-string values are read back as their raw JSON text, so a numeric or boolean code never
    /// matches "Ok".
    /// </summary>
    private static string? Content(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() != JsonValueKind.String
            ? v.ToJsonString() : (n as JsonValue)?.GetValue<string>();

    // OSRM numbers may arrive as JSON numbers or as strings; both are accepted here.
    private static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        switch (v.GetValueKind())
        {
            case JsonValueKind.String:
                return double.TryParse(v.GetValue<string>(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var s) ? s : null;
            case JsonValueKind.Number:
                return v.TryGetValue<double>(out var d) ? d : null;
            default:
                return null;
        }
    }

    // Null for anything that is not a whole number within int range, so a bogus index never
    // crashes a narrowing cast; the caller then falls back to the input position.
    private static int? Int(JsonNode? n)
    {
        var v = Num(n);
        // E.g. 2.0 gives 2, while 2.5 or 3e10 give null.
        return v is { } d && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue
            ? (int)d
            : null;
    }
}
