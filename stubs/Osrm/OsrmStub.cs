// Stand-in for an OSRM routing server (the courier's RouteEngine asks /route/v1/driving and
// /trip/v1/driving), which can't be had here: a minimal API on 127.0.0.1 that routes over the points
// it is given in straight legs. A leg's distance is the great-circle distance, its duration that
// distance at 30 km/h; a trip starts at the first point and visits the nearest unvisited point next.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Osrm.Stub;

public static class OsrmStub
{
    private const double EarthRadiusM = 6_371_000;
    private const double SpeedMps = 30_000 / 3600.0;

    /// <summary>Builds the stand-in; <paramref name="url"/> with port 0 takes a free loopback port.</summary>
    public static WebApplication Build(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapGet("/route/v1/driving/{coords}", (string coords) =>
            Points(coords) is { Count: >= 2 } points
                ? Ok("routes", Route(points), Waypoints(points, Enumerable.Range(0, points.Count).ToList()))
                : Invalid());
        app.MapGet("/trip/v1/driving/{coords}", (string coords) =>
        {
            if (Points(coords) is not { Count: >= 2 } points) return Invalid();
            var visit = NearestFirst(points);
            return Ok("trips", Route(visit.Select(i => points[i]).ToList()), Waypoints(points, visit));
        });
        return app;
    }

    /// <summary>Starts the stand-in and returns it with the base URL it listens on.</summary>
    public static async Task<(WebApplication App, Uri BaseUrl)> StartAsync()
    {
        var app = Build();
        await app.StartAsync();
        return (app, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    public static Task Main(string[] args) => Build(args.FirstOrDefault() ?? "http://127.0.0.1:5000").RunAsync();

    /// <summary>"lng,lat;lng,lat…" as (lat, lng) pairs; null when any pair does not parse.</summary>
    private static List<(double Lat, double Lng)>? Points(string coords)
    {
        var points = new List<(double, double)>();
        foreach (var pair in coords.Split(';'))
        {
            var p = pair.Split(',');
            if (p.Length != 2
                || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
                return null;
            points.Add((lat, lng));
        }
        return points;
    }

    /// <summary>Input indexes in visiting order: the first point, then always the nearest one left.</summary>
    private static List<int> NearestFirst(List<(double Lat, double Lng)> points)
    {
        var visit = new List<int> { 0 };
        var left = Enumerable.Range(1, points.Count - 1).ToList();
        while (left.Count > 0)
        {
            var from = points[visit[^1]];
            var next = left.MinBy(i => Meters(from, points[i]));
            visit.Add(next);
            left.Remove(next);
        }
        return visit;
    }

    private static JsonObject Route(List<(double Lat, double Lng)> path)
    {
        var legs = new JsonArray();
        double total = 0;
        for (var i = 1; i < path.Count; i++)
        {
            var m = Meters(path[i - 1], path[i]);
            total += m;
            legs.Add(new JsonObject { ["distance"] = m, ["duration"] = m / SpeedMps });
        }
        return new JsonObject
        {
            ["geometry"] = new JsonObject
            {
                ["type"] = "LineString",
                ["coordinates"] = new JsonArray(path.Select(p => (JsonNode)new JsonArray(p.Lng, p.Lat)).ToArray()),
            },
            ["distance"] = total,
            ["duration"] = total / SpeedMps,
            ["legs"] = legs,
        };
    }

    /// <summary>One waypoint per input point, in input order, each with its place in the visit.</summary>
    private static JsonArray Waypoints(List<(double Lat, double Lng)> points, List<int> visit) =>
        new(points.Select((p, i) => (JsonNode)new JsonObject
        {
            ["location"] = new JsonArray(p.Lng, p.Lat),
            ["waypoint_index"] = visit.IndexOf(i),
            ["trips_index"] = 0,
        }).ToArray());

    private static IResult Ok(string key, JsonObject route, JsonArray waypoints) => Results.Text(
        new JsonObject { ["code"] = "Ok", [key] = new JsonArray(route), ["waypoints"] = waypoints }.ToJsonString(),
        "application/json");

    private static IResult Invalid() => Results.Text(
        new JsonObject { ["code"] = "InvalidQuery", ["message"] = "Query string malformed" }.ToJsonString(),
        "application/json", statusCode: 400);

    private static double Meters((double Lat, double Lng) a, (double Lat, double Lng) b)
    {
        double Rad(double d) => d * Math.PI / 180;
        var h = Math.Pow(Math.Sin(Rad(b.Lat - a.Lat) / 2), 2)
            + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(Rad(b.Lng - a.Lng) / 2), 2);
        return 2 * EarthRadiusM * Math.Asin(Math.Sqrt(h));
    }
}
