using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>
/// The per-location settings enforced at the sale, read from the location's
/// mirrored profile. Loaded once per location; only the keys parsed here are
/// read, everything else in the document is ignored.
/// </summary>
public sealed class TakingLocationSettings
{
    private System.Func<CancellationToken, System.Threading.Tasks.Task<string?>>? _ownerId;
    private System.Func<string, CancellationToken, System.Threading.Tasks.Task<string?>>? _read;
    private System.Action<System.Exception>? _onError;

    private readonly TimeProvider _time;
    /// <summary>
    /// Location ids are compared ordinally, so they are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _loaded = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _failedAt = new(StringComparer.Ordinal);

    // A failed load is not retried until this window has passed.
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    public TakingLocationSettings(Func<CancellationToken, Task<string?>> ownerId,
        Func<string, CancellationToken, Task<string?>> read,
        Action<Exception>? onError = null, TimeProvider? time = null)
    {
        _ownerId = ownerId;
        _read = read;
        _onError = onError;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// For example, owner "u1" and location "l2" give
    /// "users/u1/locations/l2/profile.location.json".
    /// </summary>
    public static string KeyOf(string ownerId, string locationId)
    {
        return "users/" + ownerId + "/locations/" + locationId + "/profile." +
            "location" + ".json";
    }

    /// <summary>
    /// Parses the "settings" node of a location profile. A missing or
    /// unreadable document yields the defaults.
    /// </summary>
    public static Entry Parse(string? raw)
    {
        // With s null, each parser below receives null and returns its own default.
        JsonNode? s = null;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A document without a "settings" key leaves s null, and every field below takes its
            // default.
            try { s = JsonNode.Parse(raw)?["settings"]; }
            catch (JsonException)
            {
                s = null; // unreadable document = start empty = safe defaults
            }
        }
        var void_ = PosVoidPolicy.Of(s?["posVoidControl"]);
        var reasons = ReturnReasons.Parse(s?["returnReasons"]);
        var loyalty = LoyaltyClaimConfig.Of(s?["loyalty"]);
        // Only a JSON true enables this. The string "true", numbers and other kinds leave it
        // false.
        var blind = (s?["blindShiftClose"] as JsonValue) is { } b && b.TryGetValue<bool>(out var v) && v;
        var denom = (s?["cashDenominationCount"] as JsonValue) is { } d && d.TryGetValue<bool>(out var dv)
            && dv; // opt-in, default off
        var age = AgeCheckRules.Normalize(s?["ageCheck"]);
        var cntTol = ToleranceOf(s?["cashCountPolicy"]?["tolerance"]);
        var egais = EgaisLocationSettings.Of(s);
        var pay = PayOptionsSettings.Of(s);
        var netRet = PosNetworkReturn.PolicyOf(s);
        var storeCredit = (s?["storeCreditRefund"] as JsonValue) is { } sv
            && sv.TryGetValue<bool>(out var svb) && svb;
        var freePrice = PosFreePrice.Parse(s?["posFreePrice"]);
        // Deep clones give parentless copies, so the stored subtrees do not keep the parsed
        // document alive and can be attached to another tree.
        var padjust = s?["posPaymentAdjust"]?.DeepClone();
        var fbp = s?["fiscalBeforePayment"]?.DeepClone();
        // Non-string values and empty strings become null.
        var biz = (s?["businessType"] as JsonValue) is { } bz
            && bz.GetValueKind() == JsonValueKind.String
            && bz.GetValue<string>() is { Length: > 0 } bzs ? bzs : null;
        var paylink = s?["posPayLink"]?.DeepClone();
        var debtLimit = CheckoutLogic.DebtLimitMinorOf(s?["debt"]);
        return new Entry(void_, reasons, loyalty, blind, denom, age, cntTol, egais, pay, netRet, storeCredit, freePrice, padjust, fbp, biz, paylink, debtLimit);
    }

    public sealed record Entry(PosVoidPolicy VoidPolicy,
        System.Collections.Generic.IReadOnlyList<ReturnReasonDef> ReturnReasons,
        LoyaltyClaimConfig? Loyalty = null,
        bool BlindShiftClose = false,
        bool CashDenominationCount = false,
        Garvora.Pos.Taking.AgeCheckSettings? AgeCheck = null,
        double? CountTolerance = null,
        EgaisLocationSettings? Egais = null,
        PayOptionsSettings? PayOptions = null,
        NetworkReturnPolicy? NetworkReturns = null,
        bool StoreCreditRefund = false,
        PosFreePriceSettings? FreePrice = null,
        JsonNode? PaymentAdjust = null,
        JsonNode? FiscalFirst = null,
        string? BusinessType = null,
        JsonNode? PayLink = null,
        long? DebtLimitMinor = null);

    /// <summary>
    /// Whether fiscalization comes before payment at this location; false
    /// while the location is not loaded.
    /// </summary>
    public bool FiscalFirstActive(string? locationId, string country)
        => locationId is not null
           && _loaded.TryGetValue(locationId, out var cfg)
           && PosFiscalFirst.Active(country, cfg.BusinessType, cfg.FiscalFirst);

    /// <summary>
    /// The normalized posPayLink settings; an unloaded location normalizes
    /// from null.
    /// </summary>
    public PosPayLinkSettings PayLinkOf(string? locationId)
        => PosPayLink.Normalize(locationId is not null
            && _loaded.TryGetValue(locationId, out var cfg)
                ? cfg.PayLink
                : null);

    /// <summary>
    /// The raw posPaymentAdjust subtree; null while the location is not loaded.
    /// </summary>
    public JsonNode? PaymentAdjustRawOf(string? locationId)
        => locationId is not null
           && _loaded.TryGetValue(locationId, out var cfg)
            ? cfg.PaymentAdjust
            : null;

    /// <summary>
    /// Normalizes from null while the location is not loaded.
    /// </summary>
    public PosPaymentAdjustSettings PaymentAdjustOf(string? locationId)
        => PosPaymentAdjust.Normalize(PaymentAdjustRawOf(locationId));

    public PosFreePriceSettings FreePriceOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.FreePrice is { } fp
            ? fp
            : new PosFreePriceSettings();

    public PayOptionsSettings PayOptionsOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.PayOptions is { } p
            ? p
            : PayOptionsSettings.Empty;

    public NetworkReturnPolicy NetworkReturnsOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.NetworkReturns is { } p
            ? p
            : NetworkReturnPolicy.Off;

    /// <summary>
    /// The storeCreditRefund switch; off while the location is not loaded.
    /// </summary>
    public bool StoreCreditRefundOf(string? locationId)
        => locationId is not null
           && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.StoreCreditRefund;

    /// <summary>
    /// The debt limit of the location's settings (settings.debt.limitMinor); null when none is set
    /// or the location is not loaded.
    /// </summary>
    public long? DebtLimitMinorOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg) ? cfg.DebtLimitMinor : null;

    public EgaisLocationSettings? EgaisOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
            ? cfg.Egais
            : null;

    /// <summary>Tolerance only as a finite non-negative scalar.</summary>
    private static double? ToleranceOf(JsonNode? n)
    {
        // Only a JSON number is accepted. 0.5 is kept, while -1, NaN, infinity and strings give
        // null.
        return n is JsonValue jv && jv.TryGetValue<double>(out var t) && t >= 0 && double.IsFinite(t) ? t : null;
    }

    /// <summary>The location's void policy; everything denied while unloaded.</summary>
    public PosVoidPolicy PolicyOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
            ? cfg.VoidPolicy
            : new PosVoidPolicy(false, false, false);

    public IReadOnlyList<ReturnReasonDef> ReasonsOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
            ? cfg.ReturnReasons
            : System.Array.Empty<ReturnReasonDef>();

    public LoyaltyClaimConfig LoyaltyOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
            ? cfg.Loyalty ?? LoyaltyClaimConfig.Disabled
            : LoyaltyClaimConfig.Disabled;

    public bool BlindShiftCloseOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg) && cfg.BlindShiftClose;

    public bool CashDenominationCountOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
            && cfg.CashDenominationCount;

    /// <summary>
    /// The mirrored age-check policy; disabled with a minimum age of 18
    /// while the location is not loaded or has none.
    /// </summary>
    public Garvora.Pos.Taking.AgeCheckSettings AgeCheckOf(string? locationId)
        => locationId is not null && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.AgeCheck is { } ageCheck
            ? ageCheck
            : new Garvora.Pos.Taking.AgeCheckSettings(
                Enabled: false,
                MinAge: 18,
                CategoryIds: null,
                true);

    /// <summary>
    /// The location's saved cash-count tolerance, validated at Parse
    /// (finite, ≥ 0); null when absent, invalid or not loaded.
    /// </summary>
    public double? CountToleranceOf(string? locationId)
        => locationId is not null
           && _loaded.TryGetValue(locationId, out var cfg)
           && cfg.CountTolerance is { } tol
            ? tol
            : null;

    public bool IsLoaded(string locationId) => _loaded.ContainsKey(locationId);

    /// <summary>
    /// Idempotent. A failed load stays retriable after <see cref="RetryAfter"/>;
    /// concurrent calls for the same location share one load.
    /// </summary>
    public Task WarmAsync(string locationId, CancellationToken ct = default)
    {
        // Whitespace ids are ignored. A location that loaded once is never fetched again by this
        // class.
        if (string.IsNullOrWhiteSpace(locationId) || _loaded.ContainsKey(locationId)) return Task.CompletedTask;
        // With a failure stamped at t = 0 s, a call at t = 20 s does nothing and a call at t = 30
        // s loads again.
        if (_failedAt.TryGetValue(locationId, out var failed)
            && _time.GetUtcNow() - failed < RetryAfter)
            return Task.CompletedTask;
        // The shared load runs with the token of the caller whose factory created it, so
        // cancelling that caller cancels it for everyone waiting on it.
        return _inFlight.GetOrAdd(locationId, new Func<string, Task>((string id) =>
            LoadAsync(id, ct)));
    }

    private async Task LoadAsync(string locationId, CancellationToken ct)
    {
        // Yields so the load never finishes before GetOrAdd stores its task. If it finished
        // synchronously, the finally block would run first, and a completed task would then stay
        // in _inFlight and be returned to every later caller.
        await Task.Yield();
        try
        {
            var owner = await _ownerId!(ct).ConfigureAwait(false);
            // Neither loaded nor marked failed, so the next WarmAsync tries again with no pause.
            if (string.IsNullOrEmpty(owner)) return; // logged out / not yet known
            var raw = await _read!(KeyOf(owner, locationId), ct).ConfigureAwait(false);
            // A missing document (null) parses to defaults and still counts as loaded.
            _loaded[locationId] = Parse(raw);
            // A success clears the failure stamp so the pause no longer applies.
            _failedAt.TryRemove(locationId, out _);
        }
        catch (System.Exception ex) when (ex is not OperationCanceledException)
        {
            // Starts the RetryAfter pause. _loaded is left untouched, so the getters keep
            // returning their unloaded defaults.
            _failedAt[locationId] = _time.GetUtcNow();
            _onError?.Invoke(ex);
        }
        finally { _inFlight.TryRemove(locationId, out _); }
    }
}
