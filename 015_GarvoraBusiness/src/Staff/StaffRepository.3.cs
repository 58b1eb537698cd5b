/*
 * Wraps each staff admin HTTP route in a typed call. Every public method builds a path, with any
 * employee id escaped, and an optional JSON body, then hands a body parser to the shared
 * CallAsync. CallAsync sends the request through BusinessEnv.ApiAsync and folds the reply into a
 * StaffResult Ok or Err. Transport failures, non-2xx statuses and bodies whose parse throws
 * FormatException all come back as Err values, and only a cancellation requested on the caller's
 * token escapes as an exception. The four PUT methods share one route and differ only in which
 * single UpdateBody argument they fill.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Staff;

/// <summary>
/// The employee (staff) admin surface — every route under `/admin/staff`. Each call maps the `ApiResponse` to
/// `StaffResult` and never throws.
/// </summary>
public sealed class StaffRepository
{
    private BusinessEnv _env;
    /// <summary>
    /// Prefix of every route below; sub-routes append "/roles", "/shifts" or an escaped id.
    /// </summary>
    private const string Base = "/admin/staff";

    public StaffRepository(BusinessEnv env)
    {
        _env = env;
    }

    public Task<StaffResult<IReadOnlyList<StaffEmployee>>> ListAsync(
        CancellationToken ct = default
    ) =>
        CallAsync(HttpMethod.Get, Base, null, StaffCodec.ParseEmployees, ct);

    public Task<StaffResult<IReadOnlyList<StaffShift>>> ShiftsAsync(
        string month,
        string? locationId = null,
        CancellationToken ct = default
    )
    {
        // A null, empty or whitespace location adds no parameter; otherwise the escaped id follows
        // month, so "A B" becomes "&locationId=A%20B".
        var loc = string.IsNullOrWhiteSpace(locationId)
            ? ""
            : "&locationId=" + Uri.EscapeDataString(locationId);
        return CallAsync(
            HttpMethod.Get,
            $"{Base}/shifts?month={month}{loc}",
            null,
            StaffCodec.ParseShifts,
            ct
        );
    }

    public Task<StaffResult<IReadOnlyList<StaffRoleDoc>>> RolesAsync(
        CancellationToken ct = default
    ) =>
        CallAsync(HttpMethod.Get, Base + "/roles", null, StaffCodec.ParseRoles, ct);

    /// <summary>POST /admin/staff.</summary>
    public Task<StaffResult<StaffEmployee>> CreateAsync(
        string name,
        string email,
        string role,
        string? password,
        bool hasLogin,
        bool attachExisting = false,
        CancellationToken ct = default
    ) =>
        CallAsync(
            HttpMethod.Post,
            Base,
            StaffCodec.CreateBody(name, email, role, password, hasLogin, null, attachExisting),
            b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(),
            ct
        );

    /// <summary>PUT /admin/staff/{sub} — active. The reply also carries the unreturned property, read into the
    /// update.</summary>
    public Task<StaffResult<StaffUpdate>> SetActiveAsync(
        string sub,
        bool active,
        CancellationToken ct = default
    ) =>
        CallAsync(
            HttpMethod.Put,
            Base + "/" + Enc(sub),
            StaffCodec.UpdateBody(null, null, active, null),
            b => new StaffUpdate(
                StaffCodec.ParseEmployee(b) ?? new StaffEmployee(),
                StaffCodec.ParseUnreturnedProperty(b)
            ),
            ct
        );

    /// <summary>PUT /admin/staff/{sub} — name.</summary>
    public Task<StaffResult<StaffEmployee>> RenameAsync(
        string sub,
        string name,
        CancellationToken ct = default
    ) =>
        CallAsync(
            HttpMethod.Put,
            Base + "/" + Enc(sub),
            StaffCodec.UpdateBody(name, null, null, null),
            b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(),
            ct
        );

    /// <summary>PUT /admin/staff/{sub} — role.</summary>
    public Task<StaffResult<StaffEmployee>> SetRoleAsync(
        string sub,
        string role,
        CancellationToken ct = default
    ) =>
        CallAsync(
            HttpMethod.Put,
            Base + "/" + Enc(sub),
            StaffCodec.UpdateBody(null, role, null, null),
            b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(),
            ct
        );

    /// <summary>PUT /admin/staff/{sub} — password.</summary>
    public Task<StaffResult<StaffEmployee>> SetPasswordAsync(
        string sub,
        string password,
        CancellationToken ct = default
    ) =>
        CallAsync(
            HttpMethod.Put,
            Base + "/" + Enc(sub),
            StaffCodec.UpdateBody(null, null, null, password),
            b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(),
            ct
        );

    /// <summary>DELETE /admin/staff/{sub}.</summary>
    public Task<StaffResult<bool>> DeleteAsync(string sub, CancellationToken ct = default) =>
        CallAsync(HttpMethod.Delete, Base + "/" + Enc(sub), null, _ => true, ct);

    /// <summary>POST /admin/staff/{sub}/invite.</summary>
    public Task<StaffResult<StaffInvite>> InviteAsync(string sub, CancellationToken ct = default) =>
        CallAsync(
            HttpMethod.Post,
            Base + "/" + Enc(sub) + "/invite",
            new JsonObject(),
            StaffCodec.ParseInviteFull,
            ct
        );

    /// <summary>
    /// Escapes for one path segment, so an id containing "/" becomes "%2F" and stays inside the
    /// {sub} segment.
    /// </summary>
    private static string Enc(string value) => Uri.EscapeDataString(value);

    /// <summary>Never throws: the status error is the empty message so the screen renders its own staff.* copy;
    /// a cancellation is the one thing allowed to escape, a 2xx body that does not decode renders the error copy.</summary>
    private async Task<StaffResult<T>> CallAsync<T>(
        HttpMethod method,
        string path,
        JsonNode? body,
        Func<string, T> parse,
        CancellationToken ct
    )
    {
        Business.Data.ApiResponse b;
        try
        {
            // Awaited inside the try so that transport exceptions are turned into results here
            // instead of reaching the screen.
            b = await _env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            // Reached for any exception except an OperationCanceledException while ct is
            // cancelled, so a cancellation not caused by the caller also becomes an Err; status 0
            // marks that no reply was received.
            return new StaffResult<T>.Err("", 0, false, 0);
        }
        if (!b.Ok)
        {
            // The error body supplies the message, the attachable flag and the limit, while the
            // status comes from the response itself.
            var err = StaffCodec.ParseError(b.Body);
            return new StaffResult<T>.Err(err.Error, b.Status, err.Attachable, err.Limit);
        }
        try
        {
            // Only a FormatException from the parser is turned into an Err below; the parsed value
            // is wrapped as Ok.
            return new StaffResult<T>.Ok(parse(b.Body));
        }
        catch (FormatException)
        {
            // Keeps the real 2xx status but an empty message, so the screen falls back to its own
            // error copy.
            return new StaffResult<T>.Err("", b.Status, false, 0);
        }
    }
}
