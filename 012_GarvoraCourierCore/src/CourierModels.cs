using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Delivery.Lifecycle;

namespace Garvora.Courier.Core;

/// <summary>Reads of the JSON shapes the courier shares with the owner and
/// merchant apps (`userprofile.json` and the per-location profile and
/// settings).</summary>
public static class CourierModels
{
    /// <summary>A profile string, trimmed. Values of the wrong type and blank
    /// values count as absent.</summary>
    public static string? ReadProfileString(JsonNode? raw) =>
        Lenient.StrStrict(raw)?.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>The customer-unavailable wait, in minutes. It is read from the
    /// nested <c>deliveryConfig.customerUnavailableWaitMin</c> and normalized
    /// through <see cref="CourierLifecycle.NormalizeWaitMin"/>.</summary>
    public static int ReadUnavailableWaitMin(LocationSettings? settings) =>
        CourierLifecycle.NormalizeWaitMin(
            (settings?.DeliveryConfig as JsonObject)?["customerUnavailableWaitMin"]);

    /// <summary>The <c>deliveryConfig.autoDispatch</c> retry subtree, parsed
    /// into the shared <see cref="DeliveryRetry.Settings"/>.</summary>
    public static DeliveryRetry.Settings ReadAutoDispatchRetry(LocationSettings? settings) =>
        DeliveryRetry.SettingsOf((settings?.DeliveryConfig as JsonObject)?["autoDispatch"]);

    /// <summary>The location's IANA timezone. The top-level value is read
    /// first, then the nested <c>settings</c> value. Returns <c>null</c> when
    /// neither holds a non-blank value.</summary>
    public static string? ReadLocationTimezone(LocationProfile? profile) =>
        profile?.Timezone?.Trim() is { Length: > 0 } top ? top
        : profile?.Settings?.Timezone?.Trim() is { Length: > 0 } nested ? nested
        : null;

    /// <summary><c>settings.guestOrdersBeforeAcceptance</c>. Only a JSON
    /// boolean <c>true</c> counts.</summary>
    public static bool ReadGuestOrdersBeforeAcceptance(JsonNode? raw) =>
        raw is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;

    /// <summary>A cash-on-delivery minor-unit amount, read strictly. Only a
    /// JSON number is present. Fractional values are rounded half away from
    /// zero, and non-finite values count as absent.</summary>
    public static long? ReadCodMinor(JsonNode? raw) =>
        raw is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? v.TryGetValue<long>(out var i) ? i
                : double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)
                  && !double.IsNaN(d) && !double.IsInfinity(d)
                    ? (long)(d >= 0 ? Math.Floor(d + 0.5) : Math.Ceiling(d - 0.5))
                    : null
            : null;

    /// <summary>A cash-on-delivery string field. Blank values and values of
    /// the wrong type count as absent.</summary>
    public static string? ReadCodString(JsonNode? raw)
    {
        // StrStrict gives null for non-string values, so a number here counts as absent rather
        // than being stringified.
        var s = Lenient.StrStrict(raw);
        // Unlike profile strings, a present value is returned untrimmed.
        return s is null || string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>Refunds are present when the value is a non-empty array.</summary>
    public static bool ReadCodRefunds(JsonNode? raw) =>
        raw is JsonArray a && a.Count > 0;

    /// <summary>Partials are present when the object holds a non-empty
    /// <c>partials</c> array.</summary>
    public static bool ReadCodPartials(JsonNode? raw) =>
        raw is JsonObject o && o["partials"] is JsonArray a && a.Count > 0;
}

/// <summary>The account seam: who the current user is, and which brand
/// bucket to read.</summary>
public interface ICourierAccount
{
    /// <summary>The signed-in user's id.</summary>
    Task<string> OwnerIdAsync(CancellationToken ct = default);

    /// <summary>The user's brand, including its data bucket.</summary>
    Task<BrandInfo> BrandAsync(CancellationToken ct = default);
}

/// <summary>Account-seam conveniences.</summary>
public static class CourierAccount
{
    /// <summary>Resolve the account identity and brand from an
    /// <see cref="ISessionProviding"/>.</summary>
    public static ICourierAccount Of(ISessionProviding sessions) =>
        new SessionAccount(sessions);

    /// <summary>A fixed-identity seam, for tests.</summary>
    public static ICourierAccount Fixed(string ownerId, BrandInfo brand) =>
        new FixedAccount(ownerId, brand);

    /// <summary>
    /// Reads the brand from the session on each call, so a brand change shows up on the next read.
    /// </summary>
    private sealed class SessionAccount : ICourierAccount
    {
        private readonly ISessionProviding _sessions;

        public SessionAccount(ISessionProviding sessions) => _sessions = sessions;

        public Task<string> OwnerIdAsync(CancellationToken ct = default) =>
            _sessions.CurrentOwnerIdAsync(ct);

        /// <summary>
        /// The brand is held synchronously by the session; this wraps it to fit the async seam.
        /// </summary>
        public Task<BrandInfo> BrandAsync(CancellationToken ct = default) =>
            Task.FromResult(_sessions.Brand);
    }

    /// <summary>
    /// Identity never changes for the life of this instance.
    /// </summary>
    private sealed class FixedAccount : ICourierAccount
    {
        private readonly string _ownerId;
        private readonly BrandInfo _brand;

        public FixedAccount(string ownerId, BrandInfo brand)
        {
            _ownerId = ownerId;
            _brand = brand;
        }

        public Task<string> OwnerIdAsync(CancellationToken ct = default) => Task.FromResult(_ownerId);

        public Task<BrandInfo> BrandAsync(CancellationToken ct = default) => Task.FromResult(_brand);
    }
}
