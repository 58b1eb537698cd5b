/*
 * Each operation builds a JSON body with ShiftTasksCodec and posts it to the single cash-shift
 * route through the user's BusinessEnv. All calls go through PostAsync, reads included, and it
 * maps every outcome to a ShiftReply. Transport errors become Offline and 401 becomes Auth. Other
 * non-success statuses, and bodies that cannot be parsed, become Rejected. A successful reply
 * carries both the parsed board and its raw text.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;

namespace Garvora.Business.ShiftTasks;

/// <summary>The shared cash-shift tasks board for ONE location. Runs through the user's own
/// BusinessEnv and posts to the /cash-shift route.</summary>
public sealed class ShiftTasksRepository
{
    public const string Path = "/cash-shift";

    private readonly BusinessEnv env;

    public ShiftTasksRepository(BusinessEnv env) => this.env = env;

    // ---- ops -------------------------------------------------------------

    public Task<ShiftReply> GetTasksAsync(string locationId, CancellationToken ct = default) =>
        PostAsync(ShiftTasksCodec.TasksGetBody(locationId), ct);

    public Task<ShiftReply> AddTaskAsync(string locationId, string title,
        string? note = null, IReadOnlyList<string>? tags = null, string? status = null,
        string? priority = null, string? dueDate = null, CancellationToken ct = default) =>
        PostAsync(ShiftTasksCodec.TaskAddBody(locationId, title, note, tags, status, priority, dueDate), ct);

    public Task<ShiftReply> UpdateTaskAsync(string locationId, string taskId,
        string? title = null, string? note = null, IReadOnlyList<string>? tags = null,
        string? status = null, string? priority = null, string? dueDate = null,
        int? sortOrder = null, CancellationToken ct = default) =>
        PostAsync(ShiftTasksCodec.TaskUpdateBody(
            locationId, taskId, title, note, tags, status, priority, dueDate, sortOrder), ct);

    public Task<ShiftReply> DeleteTaskAsync(string locationId, string taskId,
        CancellationToken ct = default) =>
        PostAsync(ShiftTasksCodec.TaskDeleteBody(locationId, taskId), ct);

    /// <summary>Saves the board's tag color catalog.</summary>
    public Task<ShiftReply> SaveTagsAsync(string locationId, IReadOnlyList<ShiftTag> tags,
        CancellationToken ct = default) =>
        PostAsync(ShiftTasksCodec.TagsSaveBody(locationId, tags), ct);

    /// <summary>Renews the caller's ownerId. ShiftFailure.Auth means: renew then retry,
    /// never escalate to a hard failure.</summary>
    public Task<string> OwnerIdAsync(CancellationToken ct = default) => env.OwnerIdAsync(ct);

    // ---- plumbing --------------------------------------------------------

    private async Task<ShiftReply> PostAsync(System.Text.Json.Nodes.JsonObject body, CancellationToken ct)
    {
        ApiResponse resp;
        // Any exception maps to Offline except an OperationCanceledException thrown while ct is
        // cancelled, which propagates to the caller. A cancellation not caused by ct, such as a
        // timeout, is still reported as Offline.
        try
        {
            resp = await env.ApiAsync(HttpMethod.Post, Path, body, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return ShiftReply.Fail(ShiftFailure.Offline);
        }

        // The 401 check comes before the Ok check so that an auth failure stays distinct from
        // other rejections, which lets callers renew the ownerId and retry.
        if (resp.Status == 401) return ShiftReply.Fail(ShiftFailure.Auth, 401, ErrorOf(resp.Body));
        if (!resp.Ok) return ShiftReply.Fail(ShiftFailure.Rejected, resp.Status, ErrorOf(resp.Body));

        try
        {
            return new ShiftReply(ShiftTasksCodec.ParseBoard(resp.Body), resp.Body, ShiftFailure.None, resp.Status);
        }
        catch (JsonException)
        {
            // A success status whose body is not valid board JSON counts as Rejected, without the
            // server's error text.
            return ShiftReply.Fail(ShiftFailure.Rejected, resp.Status);
        }
    }

    /// <summary>The server's own reason, so the caller can show it instead of a generic line.</summary>
    internal static string? ErrorOf(string body)
    {
        var o = BusinessEnv.ParseObject(body);
        var e = o is null ? null : Wire.Str(o, "error");
        // Returns null when the body is not a JSON object, lacks an error string, or that string
        // is empty, so callers fall back to a generic message.
        return e is { Length: > 0 } ? e : null;
    }
}
