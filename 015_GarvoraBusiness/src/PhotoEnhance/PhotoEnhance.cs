/*
 * Wraps the photo-enhance HTTP endpoints in a typed client. Each public method of PhotoEnhanceApi
 * builds path parameters, a query or a JSON body and goes through CallAsync. CallAsync rejects
 * bodies that carry forbidden client fields, resolves the endpoint from PhotoEnhanceContractData
 * and sends through an IPhotoEnhanceTransport. It also turns transport failures, non-2xx responses
 * and unreadable bodies into PhotoEnhanceException, whose PhotoEnhanceProblem records code, scope
 * and status. PhotoEnhanceWire holds shared helpers for photo references, request ids and
 * parameter comparison, and HttpPhotoEnhanceTransport sends through HttpClient with a bearer
 * token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Business.PhotoEnhance;

/// <summary>
/// Known is true only when the code appears in the contract error table. Http is 0 when no response
/// was involved, as for network failures, job failures and client-side rejections.
/// </summary>
public sealed record PhotoEnhanceProblem(string Code, bool Known, PhotoEnhanceProblemScope Scope, int Http,
  IReadOnlyDictionary<string, object?>? Details = null)
{
  public bool IsNetwork => Scope == PhotoEnhanceProblemScope.Network;

  public static PhotoEnhanceProblem Network() => new("network", false, PhotoEnhanceProblemScope.Network, 0);

  public static PhotoEnhanceProblem FromResponse(int http, string body, PhotoEnhanceProblemScope scope = PhotoEnhanceProblemScope.Request)
  {
    JsonNode? error = null;
    // A blank body is parsed as the JSON literal null so indexing gives null instead of throwing.
    // Malformed JSON is swallowed and leaves error null, which falls through to the status-based
    // result.
    try { error = JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "null" : body)?["error"]; } catch (JsonException) { }
    // Only an error object with a string code counts as a server-defined problem.
    if (error is JsonObject o && o["code"] is JsonValue c && c.TryGetValue<string>(out var code))
    {
      var dictionary = new Dictionary<string, object?>();
      // Each detail is kept as raw JSON text, so a string detail keeps its quotes: "a" becomes the
      // five-character text "a" with quotes.
      if (o["details"] is JsonObject details) foreach (var (key, value) in details) dictionary[key] = value?.ToJsonString();
      var spec = PhotoEnhanceContractData.Error(code);
      // A contract error whose scope is "apply" overrides the caller's scope. Otherwise the
      // caller's scope is kept, and codes missing from the contract get Known false.
      return new(code, spec is not null, spec?.Scope == "apply" ? PhotoEnhanceProblemScope.Apply : scope, http, dictionary);
    }
    // With no usable error code, 404 maps to the known photo_not_found code and any other status
    // to http_<status>; for example, 503 gives "http_503" with Known false.
    return http == 404 ? new("photo_not_found", true, scope, http) : new($"http_{http}", false, scope, http);
  }
  /// <summary>
  /// Job failures carry no HTTP status, so Http is 0 and the scope is always Job.
  /// </summary>
  public static PhotoEnhanceProblem FromJobFailure(PhotoEnhanceErrorBody f) =>
    new(f.Code, PhotoEnhanceContractData.Error(f.Code) is not null, PhotoEnhanceProblemScope.Job, 0, f.Details);
}

/// <summary>
/// The exception message is just the problem code; callers read Problem for scope, status and
/// details.
/// </summary>
public sealed class PhotoEnhanceException(PhotoEnhanceProblem problem) : Exception(problem.Code) { public PhotoEnhanceProblem Problem { get; } = problem; }

/// <summary>Wire helpers shared by every client: ids, one-photo normalization, exact JSON comparison.</summary>
public static class PhotoEnhanceWire
{
  /// <summary>
  /// Property-name matching is case-sensitive, so response names must match the model names
  /// exactly.
  /// </summary>
  public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false };
  public static string NewKey() => Guid.NewGuid().ToString();
  /// <summary>
  /// A blank PhotoId defaults to "main" and a blank LocationId becomes null, so a whitespace-only
  /// location is never sent. Subject fields are copied unchanged.
  /// </summary>
  public static PhotoEnhancePhotoRef Normalize(PhotoEnhancePhotoRef p) => new PhotoEnhancePhotoRef
  {
    SubjectKind = p.SubjectKind,
    SubjectId = p.SubjectId,
    PhotoId = string.IsNullOrWhiteSpace(p.PhotoId) ? "main" : p.PhotoId,
    LocationId = string.IsNullOrWhiteSpace(p.LocationId) ? null : p.LocationId,
  };
  public static PhotoEnhancePhotoRef Photo(string subjectKind, string subjectId, string photoId = "main", string? locationId = null) =>
    Normalize(new PhotoEnhancePhotoRef { SubjectKind = subjectKind, SubjectId = subjectId, PhotoId = photoId, LocationId = locationId });

  /// <summary>Every client must reject these in the exact generated list.</summary>
  public static IReadOnlyList<string> FindForbiddenClientFields(JsonNode body)
  {
    // The ordinal sorted set removes duplicates and gives a stable order, so a forbidden key found
    // in two nested objects is reported once.
    var found = new SortedSet<string>(StringComparer.Ordinal);
    // Recurses through every object value and array element, so a forbidden key is caught at any
    // depth. Only property names are checked, not string values.
    void Scan(JsonNode? n) { if (n is JsonObject o) { foreach (var (k, v) in o) { if (PhotoEnhanceContractData.ForbiddenClientFields.Contains(k)) found.Add(k); Scan(v); } } else if (n is JsonArray a) foreach (var v in a) Scan(v); }
    Scan(body);
    return [.. found];
  }

  /// <summary>The PARAM wire form used to match a stored param against a requested one.</summary>
  public static string ParamJson(object? v) => v is null ? "null" : v is JsonElement e ? e.GetRawText() : v is JsonNode n ? n.ToJsonString() : JsonSerializer.Serialize(v, v.GetType());
  public static bool SameParam(object? a, object? b) => ParamJson(a) == ParamJson(b);
  /// <summary>
  /// Timestamps without an offset are read as UTC; unparsable text yields null rather than
  /// throwing.
  /// </summary>
  public static long? EpochMs(string iso) => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.ToUnixTimeMilliseconds() : null;
}

/// <summary>Typed client for the photo-enhance endpoints; request bodies are checked for forbidden client fields before send.</summary>
public sealed partial class PhotoEnhanceApi(IPhotoEnhanceTransport transport)
{
  [GeneratedRegex("\\{([a-zA-Z]+)\\}")] private static partial Regex PathParam();

  private static (string Method, string Path) PathOf(string id, IReadOnlyDictionary<string, string>? p = null)
  {
    if (!PhotoEnhanceContractData.Endpoints.TryGetValue(id, out var e)) throw new InvalidOperationException("photo-enhance: unknown endpoint " + id);
    // Each {name} placeholder becomes the URI-escaped value of that name, so jobId "a b" in
    // "/jobs/{jobId}" gives "/jobs/a%20b". A missing value or a null map throws.
    var path = PathParam().Replace(e.Path, m => p is not null && p.TryGetValue(m.Groups[1].Value, out var v) ? Uri.EscapeDataString(v) : throw new InvalidOperationException("photo-enhance: " + id + " needs " + m.Groups[1].Value));
    return (e.Method, path);
  }

  private async Task<T> CallAsync<T>(string id, IReadOnlyDictionary<string, string>? pathParams = null,
    IReadOnlyList<KeyValuePair<string, string>>? query = null, object? body = null,
    PhotoEnhanceProblemScope scope = PhotoEnhanceProblemScope.Request, CancellationToken ct = default)
    where T : new()
  {
    string? json = null;
    if (body is not null)
    {
      // Serializing to a node first lets the forbidden-field scan see exactly the JSON that will
      // be sent.
      var n = JsonSerializer.SerializeToNode(body, body.GetType(), PhotoEnhanceWire.Json)!;
      var forbidden = PhotoEnhanceWire.FindForbiddenClientFields(n);
      // Rejection happens before any network call, keeps the caller's scope with Http 0, and lists
      // the offending names comma-separated.
      if (forbidden.Count > 0) throw new PhotoEnhanceException(new("client_field_forbidden", true, scope, 0,
        new Dictionary<string, object?> { ["fields"] = string.Join(",", forbidden) }));
      json = n.ToJsonString();
    }
    var (method, target) = PathOf(id, pathParams);
    var headers = new Dictionary<string, string> { ["X-Photo-Enhance-Contract"] = 1.ToString(CultureInfo.InvariantCulture) };
    // Content-Type is added only when there is a body.
    if (json is not null) headers["Content-Type"] = "application/json";
    PhotoEnhanceHttpResponse resp;
    // A transport failure becomes a Network problem only if the caller's token was not cancelled.
    // A caller cancellation propagates unchanged, while a TaskCanceledException without caller
    // cancellation counts as a network failure.
    try { resp = await transport.SendAsync(new(method, target, query ?? [], json, headers), ct).ConfigureAwait(false); }
    catch (Exception x) when ((x is HttpRequestException or IOException or TaskCanceledException) && !ct.IsCancellationRequested)
    { throw new PhotoEnhanceException(PhotoEnhanceProblem.Network()); }
    // Every status outside 200–299 is converted, including 3xx the transport returned unfollowed.
    if (resp.Status is < 200 or > 299) throw new PhotoEnhanceException(PhotoEnhanceProblem.FromResponse(resp.Status, resp.Body, scope));
    // An empty body is read as {} and a JSON null falls back to new T(), so a success always
    // returns an object.
    try { return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(resp.Body) ? "{}" : resp.Body, PhotoEnhanceWire.Json) ?? new(); }
    catch (JsonException) { throw new PhotoEnhanceException(new("internal_error", true, scope, resp.Status)); }
  }

  private static List<KeyValuePair<string, string>> PhotoQuery(PhotoEnhancePhotoRef p, bool withLocation = true)
  {
    var n = PhotoEnhanceWire.Normalize(p);
    var list = new List<KeyValuePair<string, string>> { new("subjectKind", n.SubjectKind), new("subjectId", n.SubjectId), new("photoId", n.PhotoId) };
    // Location is sent only when withLocation is set and the normalized LocationId is not null.
    if (withLocation && n.LocationId is not null) list.Add(new("locationId", n.LocationId));
    return list;
  }
  private static Dictionary<string, string> P(string k, string v) => new() { [k] = v };

  public Task<PhotoEnhanceCapabilities> CapabilitiesAsync(PhotoEnhancePhotoRef photo, string? photoKind = null, CancellationToken ct = default)
  {
    var q = PhotoQuery(photo);
    if (photoKind is not null) q.Add(new("photoKind", photoKind));
    return CallAsync<PhotoEnhanceCapabilities>("capabilities", query: q, scope: PhotoEnhanceProblemScope.Request, ct: ct);
  }
  public Task<PhotoEnhanceQuote> QuoteAsync(PhotoEnhanceQuoteRequest req, CancellationToken ct = default)
  {
    // Normalizing in place changes the caller's request object, so its Photo shows the defaults
    // afterwards.
    req.Photo = PhotoEnhanceWire.Normalize(req.Photo);
    return CallAsync<PhotoEnhanceQuote>("quote", body: req, ct: ct);
  }
  public Task<PhotoEnhanceJob> StartAsync(PhotoEnhanceStartJobRequest req, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceJob>("start", body: req, ct: ct);
  public Task<PhotoEnhanceJob> StatusAsync(string jobId, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceJob>("status", pathParams: P("jobId", jobId), ct: ct);
  public Task<PhotoEnhanceJobList> ActiveAsync(PhotoEnhancePhotoRef? photo = null, string? state = null, string? cursor = null, CancellationToken ct = default)
  {
    var q = new List<KeyValuePair<string, string>>();
    if (state is not null) q.Add(new("state", state));
    // Active-job filtering sends the photo without its location.
    if (photo is not null) q.AddRange(PhotoQuery(photo, false));
    if (cursor is not null) q.Add(new("cursor", cursor));
    return CallAsync<PhotoEnhanceJobList>("active", query: q, ct: ct);
  }
  public Task<PhotoEnhanceJob> CancelAsync(string jobId, string? requestId = null, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceJob>("cancel", pathParams: P("jobId", jobId), body: new PhotoEnhanceCancelRequest { RequestId = requestId ?? PhotoEnhanceWire.NewKey() }, ct: ct);
  public Task<PhotoEnhanceHistoryPage> HistoryAsync(PhotoEnhancePhotoRef photo, string filter = "all", string? cursor = null, CancellationToken ct = default)
  {
    var q = PhotoQuery(photo); q.Add(new("filter", filter));
    if (cursor is not null) q.Add(new("cursor", cursor));
    return CallAsync<PhotoEnhanceHistoryPage>("history", query: q, ct: ct);
  }
  public Task<PhotoEnhanceDecisionEvent> DecisionAsync(string jobId, PhotoEnhanceDecisionRequest req, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceDecisionEvent>("decision", pathParams: P("jobId", jobId), body: req, ct: ct);
  public Task<PhotoEnhanceApplyResult> ApplyAsync(PhotoEnhanceApplyRequest req, CancellationToken ct = default)
  {
    req.Photo = PhotoEnhanceWire.Normalize(req.Photo);
    // Apply and revert use the Apply scope, so their failures are classed as Apply even for codes
    // missing from the contract.
    return CallAsync<PhotoEnhanceApplyResult>("apply", body: req, scope: PhotoEnhanceProblemScope.Apply, ct: ct);
  }
  public Task<PhotoEnhanceApplyResult> RevertAsync(PhotoEnhanceRevertRequest req, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceApplyResult>("revert", body: req, scope: PhotoEnhanceProblemScope.Apply, ct: ct);
  public Task<PhotoEnhanceDeleteResult> DeleteVersionAsync(string versionId, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceDeleteResult>("delete_version", pathParams: P("versionId", versionId), ct: ct);
  public Task<PhotoEnhanceDeleteResult> DeleteHistoryAsync(PhotoEnhancePhotoRef photo, CancellationToken ct = default) =>
    CallAsync<PhotoEnhanceDeleteResult>("delete_history", query: PhotoQuery(photo), ct: ct);
}

/// <summary>HttpClient transport that sends the bearer token from idToken when one is available.</summary>
public sealed class HttpPhotoEnhanceTransport(HttpClient http, Func<string> apiBase,
  Func<CancellationToken, Task<string?>> idToken) : IPhotoEnhanceTransport
{
  public async Task<PhotoEnhanceHttpResponse> SendAsync(PhotoEnhanceHttpRequest request, CancellationToken ct = default)
  {
    // Trailing slashes are trimmed from the base and the target is appended unchanged, so targets
    // need their own leading slash.
    using var msg = new HttpRequestMessage(new HttpMethod(request.Method), apiBase().TrimEnd('/') + request.Target);
    // The token is fetched for every request, and a null token sends no Authorization header.
    var jwt = await idToken(ct).ConfigureAwait(false);
    if (jwt is not null) msg.Headers.TryAddWithoutValidation("Authorization", "Bearer " + jwt);
    // Content-Type is skipped here because HttpRequestMessage.Headers does not accept content
    // headers; StringContent sets it below.
    foreach (var (k, v) in request.Headers) if (k != "Content-Type") msg.Headers.TryAddWithoutValidation(k, v);
    if (request.Body is not null) msg.Content = new StringContent(request.Body, System.Text.Encoding.UTF8, "application/json");
    using var resp = await http.SendAsync(msg, ct).ConfigureAwait(false);
    // The body is read for every status, so error responses still reach
    // PhotoEnhanceProblem.FromResponse.
    return new((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
  }
}
