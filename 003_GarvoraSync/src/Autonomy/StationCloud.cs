using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync.Autonomy
{
    /// <summary>The owner's bundle ticket — both kitchen paths (ChefMd)
    /// bind ManifestJson's foods modules into their envelope signature
    /// (FULL_V2_FOLLOW_UP #8). The manifest is the owner's own JSON TEXT
    /// (the exact bytes its manifestSig signs) — the same property that
    /// already lets startup correction verify it client-side.</summary>
    public sealed record PosBundleTicket(string ManifestJson, string FetchToken,
        int Pages);

    /// <summary>The owner's /admin/storage/autonomy POST endpoints
    /// (STATION_KEYS_DESIGN §9) — POS-scoped StationCloudException errors
    /// (the POS port maps them 1:1 like pushService) and the owner's Date
    /// response header adopted as the POS serverTime source, exactly like
    /// pushService does.</summary>
    public sealed class PosStationCloudClient : IPosStationCloud
    {
        private HttpClient _http;
        private Func<ValueTask<string?>> _apiBase;
        private Func<string> _brand;
        private Func<Task<string?>> _idToken;
        private readonly Func<System.Text.Json.Nodes.JsonObject?> _client;

        public PosStationCloudClient(HttpClient http, Func<ValueTask<string?>> apiBase,
            Func<string> brand, Func<Task<string?>> idToken,
            Func<System.Text.Json.Nodes.JsonObject?>? client = null)
        {
            _http = http;
            _apiBase = apiBase;
            _brand = brand;
            _idToken = idToken;
            // Without a supplied provider, the station info defaults to StationClientInfo.Current.
            _client = client ?? StationClientInfo.Current;
        }

        /// <summary>
        /// The value is written with Interlocked after any response, including errors, so readers
        /// on other threads never see a torn 64-bit value.
        /// </summary>
        private long _serverTimeSec;
        public long ServerTimeSec => Interlocked.Read(ref _serverTimeSec);

        public async Task<StationRegisterChallenge> ChallengeAsync(
            string purpose, string locationId, string installationId,
            CancellationToken ct = default)
        {
            var o = Obj(await PostAsync("challenge", new JsonObject
            {
                ["purpose"] = purpose, ["locationId"] = locationId,
                ["installationId"] = installationId,
            }, ct).ConfigureAwait(false));
            // A missing challenge or ownerId throws bad_response, while a missing exp becomes 0
            // and a missing brand becomes empty.
            return new StationRegisterChallenge(
                JsonText.Str(o, "challenge") ?? throw Bad(),
                LanJson.LanLong(o, "exp") ?? 0,
                JsonText.Str(o, "ownerId") ?? throw Bad(),
                JsonText.Str(o, "brand") ?? "");
        }

        public async Task<StationDocs> RegisterAsync(string pop, string? label,
            CancellationToken ct = default)
        {
            var body = new JsonObject { ["pop"] = pop, ["role"] = "pos" };
            if (!string.IsNullOrWhiteSpace(label)) { body["label"] = label; }
            // The owner records the POS (clientJson) and auto-grants its LAN
            // origin on pin (accessConfig.php) — POS first-run joins the
            // pairing code end-to-end. Data-keys with an older owner ignore
            // the extra field (design §10 compatibility); a plain browser
            // aboard reports nothing and the grant stays manual.
            var info = _client();
            // The client field is left out when no info exists, so the grant stays manual.
            if (info is not null) { body["client"] = info; }
            var o = Obj(await PostAsync("register", body, ct).ConfigureAwait(false));
            var revs = o["revocations"] as JsonArray ?? new JsonArray();
            return new StationDocs(
                JsonText.Str(o, "certificate") ?? throw Bad(),
                JsonText.Str(o, "trust") ?? throw Bad(),
                revs.OfType<JsonValue>()
                    .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    .Select(v => v.GetValue<string>()).ToList(),
                LanJson.LanLong(o, "revocationsVersion") ?? 0,
                LanJson.LanLong(o, "deviceEpoch") ?? 0,
                JsonText.Str(o, "role") ?? "pos",
                null);
        }

        public async Task DelegationAsync(string pop, string devicePop,
            CancellationToken ct = default)
        {
            await PostAsync("delegation", new JsonObject
            {
                ["pop"] = pop, ["devicePop"] = devicePop,
            }, ct).ConfigureAwait(false);
        }

        /// <summary>The signed bundle manifest rides the response verbatim
        /// as its own object, and its compact JSON TEXT travels with the
        /// result (the owner's foods modules ride inside it — FULL_V2
        /// FOLLOW_UP #8 binds their ids/hashes into the sealed envelope). The browser's POST now registers the same
        /// client info (design §10/§11 kitchen parity).</summary>
        public async Task<PosBundleTicket> BundleAsync(string pop, CancellationToken ct = default)
        {
            var body = new JsonObject { ["pop"] = pop };
            var info = _client();
            if (info is not null) { body["client"] = info; }
            var o = Obj(await PostAsync("bundle", body, ct).ConfigureAwait(false));
            // A success reply without a manifest object is reported as status 200 with
            // no_manifest, so callers can tell it apart from transport failures.
            if (o["manifest"] is not JsonObject manifest)
            {
                throw new StationCloudException(200, "no_manifest");
            }
            // The ticket keeps the manifest's compact JSON text. The page count comes from the
            // manifest's pages array, and is 0 when that array is absent.
            return new PosBundleTicket(manifest.ToJsonString(),
                JsonText.Str(o, "fetchToken") ?? throw Bad(),
                (manifest["pages"] as JsonArray)?.Count ?? 0);
        }

        public async Task<byte[]> PageAsync(string fetchToken, int n,
            CancellationToken ct = default)
        {
            // Page bytes are returned raw without JSON parsing; an HTTP error still throws through
            // PostAsync.
            return await PostAsync("bundle/page", new JsonObject
            {
                ["fetchToken"] = fetchToken, ["page"] = n,
            }, ct).ConfigureAwait(false);
        }

        private static JsonObject Obj(byte[] b)
        {
            return LanJson.Parse(b) ?? throw Bad();
        }

        private static StationCloudException Bad()
        {
            return new StationCloudException(200, "bad_response");
        }

        private async Task<byte[]> PostAsync(string sub, JsonObject body,
            CancellationToken ct)
        {
            var baseRaw = await _apiBase().ConfigureAwait(false);
            var apiBase = baseRaw?.TrimEnd('/')
                ?? throw new StationCloudException(0, "no_api_base");
            var id = await _idToken().ConfigureAwait(false);
            // No token means no request is sent; the 401 is synthesized locally.
            if (string.IsNullOrEmpty(id))
            {
                throw new StationCloudException(401, "not_signed_in");
            }
            using var req = new HttpRequestMessage(HttpMethod.Post,
                apiBase + "/admin/storage/autonomy/" + sub
                + "?brand=" + Uri.EscapeDataString(_brand()))
            {
                Content = new StringContent(body.ToJsonString(),
                    Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", id);
            HttpResponseMessage resp;
            // Network failures and timeouts become IOException. A cancellation the caller asked
            // for stays a TaskCanceledException.
            try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (HttpRequestException e) { throw new System.IO.IOException("network: " + e.Message, e); }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            { throw new System.IO.IOException("timeout", e); }
            using (resp)
            {
                // The Date header is adopted even from error responses, so server time keeps
                // tracking on failures.
                if (resp.Headers.Date is { } d)
                {
                    Interlocked.Exchange(ref _serverTimeSec, d.ToUnixTimeSeconds());
                }
                var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    var status = resp.StatusCode;
                    // The owner's JSON error code is preferred; otherwise the code becomes
                    // http_<status>. For example, a 503 with a plain body gives http_503.
                    throw new StationCloudException(
                        (int)status,
                        LanJson.Parse(data) is { } err && JsonText.Str(err, "error") is { } code ? code : ("http_" + (int)resp.StatusCode));
                }
                return data;
            }
        }
    }
}
