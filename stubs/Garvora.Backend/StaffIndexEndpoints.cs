// Stand-in for the product's own HTTP backend, which can't be had here: the owner's staff index (the employees
// BusinessEndpoints keeps at /admin/staff, held in the StaffBook below, which PosMoneyEndpoints reads for the person a
// staff PIN names) and what is read from it: the staff roles the owner's employees carry (GET /admin/staff/roles:
// {roles: [{id, kind, name, disabled}]}, one per roleId, its kind the employee's role), and the salon's doctor schedule
// (POST /pms/guests/list, action doctor-schedule: the owner's reservations as the order pipeline stand-in hands them
// over at PUT /admin/reservations/aggregate/{owner}, with the caller's access — full for the owner or a manager, else
// doctor, where a visit of another resource is marked busy). A staff call that changes the owner's employees is followed,
// at the S3 endpoint the stand-in is given, by the owner's staff index in the brand's data bucket
// (users/{owner}/staff/employees.json: {employees: [...]}, each employee as /admin/staff keeps it), which the till's time
// clock and offline passes and the courier part read (026's and 012's StaffRepository).
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class StaffIndexEndpoints
{
    public static WebApplication MapStaffIndexEndpoints(this WebApplication app, Uri? s3)
    {
        var book = StaffBook.Of(app);
        var reservations = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        var writing = new SemaphoreSlim(1, 1);
        app.Use(async (ctx, next) =>
        {
            if (s3 is null || HttpMethods.IsGet(ctx.Request.Method) || !ctx.Request.Path.StartsWithSegments("/admin/staff")
                || Claims(ctx.Request) is not { } c
                || CanonEndpoints.BrandOf(ctx.Request) is not { } brand)
            {
                await next();
                return;
            }
            JsonObject Index()
            {
                lock (book.Gate) return new JsonObject { ["employees"] = new JsonArray([.. book.EmployeesOf(c.Owner).Select(e => e.DeepClone())]) };
            }
            var before = Index().ToJsonString();
            await next();
            await writing.WaitAsync();
            try
            {
                if (Index() is var index && index.ToJsonString() == before) return;
                await CanonEndpoints.Canon(s3, brand, c.Owner).PutDataAsync($"users/{c.Owner}/staff/employees.json", index);
            }
            finally { writing.Release(); }
        });

        app.MapGet("/admin/staff/roles", (HttpRequest req) =>
        {
            if (Claims(req) is not { } c) return Error(401, "auth_required");
            lock (book.Gate)
                return Results.Json(new JsonObject
                {
                    ["roles"] = new JsonArray([.. book.EmployeesOf(c.Owner).Where(e => Str(e["roleId"]).Length > 0)
                        .DistinctBy(e => Str(e["roleId"]))
                        .Select(e => (JsonNode)new JsonObject
                        {
                            ["id"] = Str(e["roleId"]), ["kind"] = Str(e["role"]), ["name"] = new JsonObject(), ["disabled"] = false,
                        })]),
                });
        });

        app.MapPut("/admin/reservations/aggregate/{owner}", async (HttpRequest req, string owner) =>
        {
            if (Claims(req)?.Owner != owner || await JsonNode.ParseAsync(req.Body) is not JsonObject file) return Error(403, "forbidden");
            lock (book.Gate) reservations[owner] = file;
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapPost("/pms/guests/list", async (HttpRequest req) =>
        {
            if (Claims(req) is not { } c) return Error(401, "auth_required");
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? [];
            if (Str(body["action"]) != "doctor-schedule") return Error(400, "unknown_action");
            var location = Str(body["locationId"]);
            lock (book.Gate)
            {
                var role = book.RoleOf(c.Owner, c.Sub);
                var full = role is "owner" or "manager";
                var locations = new JsonObject();
                var canon = reservations.GetValueOrDefault(c.Owner)?["locations"] as JsonObject ?? [];
                foreach (var (id, visits) in canon)
                {
                    if (location.Length > 0 && id != location || visits is not JsonObject at) continue;
                    var rows = (JsonObject)at.DeepClone();
                    if (!full)
                        foreach (var (_, row) in rows)
                            if (row is JsonObject visit) visit["busy"] = Str(visit["resourceId"]) != c.Sub;
                    locations[id] = rows;
                }
                return Results.Json(new JsonObject
                {
                    ["schedule"] = "doctor-v1", ["access"] = full ? "full" : "doctor", ["sub"] = c.Sub, ["locations"] = locations,
                });
            }
        });
        return app;
    }

    private static IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>The caller's sub and the owner it acts for (its custom:ownerId claim, else its sub), read from its
    /// bearer JWT (the Authorization header, "Bearer " or bare), not verified.</summary>
    internal static PosServiceEndpoints.Account? Claims(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return PosServiceEndpoints.AccountOf((auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..] : auth).Trim());
    }
}

/// <summary>The owner's employees of a running stand-in (by owner, as /admin/staff keeps them), under their one lock.</summary>
public sealed class StaffBook
{
    private static readonly ConditionalWeakTable<WebApplication, StaffBook> Books = new();

    public object Gate { get; } = new();
    public Dictionary<string, List<JsonObject>> Staff { get; } = new(StringComparer.Ordinal);

    public static StaffBook Of(WebApplication app) => Books.GetValue(app, _ => new StaffBook());

    public IReadOnlyList<JsonObject> EmployeesOf(string owner) => Staff.GetValueOrDefault(owner) ?? [];

    /// <summary>The owner's employee <paramref name="sub"/>, or null; the caller holds <see cref="Gate"/>.</summary>
    public JsonObject? Person(string owner, string sub) =>
        EmployeesOf(owner).FirstOrDefault(e => e["sub"] is JsonValue v && v.TryGetValue<string>(out var s) && s == sub);

    /// <summary>The role <paramref name="sub"/> acts in for the owner: "owner" for the owner, else the employee's, found by
    /// sub or, for one signed in on the user pool, by <paramref name="email"/>; null for neither. The caller holds
    /// <see cref="Gate"/>.</summary>
    public string? RoleOf(string owner, string sub, string? email = null) => sub == owner ? "owner"
        : (Person(owner, sub) ?? EmployeesOf(owner).FirstOrDefault(e => email is not null && e["email"] is JsonValue v
            && v.TryGetValue<string>(out var m) && m == email))?["role"] is JsonValue r && r.TryGetValue<string>(out var role) ? role : null;
}
