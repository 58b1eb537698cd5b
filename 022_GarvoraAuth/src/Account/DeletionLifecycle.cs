using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Platform;

namespace Garvora.Auth.Account;

/// <summary>
/// The persisted, resumable deletion-request record: the request's scope and
/// idempotency key, plus the record reference (id + status secret) once the
/// backend accepted it. It is saved before any network call and cleared only on
/// completion, so an app killed in the middle of a wipe can resume on next launch.
/// </summary>
public sealed record DeletionRecord(
    string Circuit,
    string Brand,
    string ApiBase,
    string Sub,
    DeletionScope Scope,
    string AckVersion,
    string? App,
    string IdempotencyKey,
    long CreatedAtMs,
    string? DeletionId = null,
    string? StatusSecret = null,
    string? ExpectedCompletionAt = null,
    DeletionStatus? Status = null,
    bool LocalWiped = false,
    bool Uncertain = false)
{
    /// <summary>True once the 202 (or a reconcile) produced a record reference.</summary>
    public bool Accepted => DeletionId != null && StatusSecret != null;

    /// <summary>
    /// Leaves out the status secret, idempotency key and API base, so logging a record does not
    /// print them.
    /// </summary>
    public override string ToString() =>
        $"DeletionRecord({Circuit}, {Brand}, sub={Sub}, {Scope}, id={DeletionId}, wiped={LocalWiped})";

    /// <summary>
    /// These keys are the stored format read back by FromJson. Renaming one makes records saved
    /// earlier lose that field on the next launch.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["circuit"] = Circuit,
        ["brand"] = Brand,
        ["apiBase"] = ApiBase,
        ["sub"] = Sub,
        ["scope"] = DeletionScopes.Wire(Scope),
        ["ackVersion"] = AckVersion,
        ["app"] = App,
        ["idempotencyKey"] = IdempotencyKey,
        ["createdAtMs"] = CreatedAtMs,
        ["deletionId"] = DeletionId,
        ["statusSecret"] = StatusSecret,
        ["expectedCompletionAt"] = ExpectedCompletionAt,
        ["status"] = Status?.ToJson(),
        ["localWiped"] = LocalWiped,
        ["uncertain"] = Uncertain
    };

    /// <summary>Strict decode: unknown scope / missing idempotency key → null.</summary>
    public static DeletionRecord? FromJson(JsonObject o)
    {
        // An unknown scope or a missing idempotency key drops the whole record. A record saved
        // without one can never be resumed.
        if (DeletionScopes.Of(JsonRead.NonBlank(o, "scope")) is not { } scope) return null;
        if (JsonRead.NonBlank(o, "idempotencyKey") is not { } idem) return null;
        var created = 0L;
        // A missing or non-integer createdAtMs leaves the value at 0 instead of failing the
        // decode.
        if (o.TryGetPropertyValue("createdAtMs", out var c) && c is JsonValue jv) jv.TryGetValue(out created);
        return new DeletionRecord(
            JsonRead.Str(o, "circuit") ?? "", JsonRead.Str(o, "brand") ?? "", JsonRead.Str(o, "apiBase") ?? "",
            JsonRead.Str(o, "sub") ?? "", scope, JsonRead.Str(o, "ackVersion") ?? "",
            JsonRead.NonBlank(o, "app"), idem, created,
            JsonRead.NonBlank(o, "deletionId"), JsonRead.NonBlank(o, "statusSecret"),
            JsonRead.NonBlank(o, "expectedCompletionAt"), AccountLifecycleParse.Status(JsonRead.Obj(o, "status")),
            JsonRead.Bool(o, "localWiped") ?? false, JsonRead.Bool(o, "uncertain") ?? false);
    }
}

/// <summary>
/// <see cref="IDeletionRecordStore"/> over an <see cref="ISecretStore"/> (the
/// deletion record carries step-up authorization material → secret). A lock
/// serializes every read and write of the record and the sign-out intent.
/// </summary>
public sealed class SecretDeletionRecordStore : IDeletionRecordStore
{
    /// <summary>
    /// These names locate records that survive restarts. Changing them orphans any deletion or
    /// intent already stored.
    /// </summary>
    public const string RecordName = "account.deletion.record";
    public const string IntentName = "account.deletion.intent";

    private ISecretStore _secrets;
    private readonly object _lock = new();

    public SecretDeletionRecordStore(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    public DeletionRecord? Load()
    {
        lock (_lock) return DeletionRecord.FromJson(AccountLifecycleParse.Object(_secrets.Read(RecordName) ?? ""));
    }

    public void Save(DeletionRecord record)
    {
        // Replaces the whole stored record, so the caller must pass the complete updated record
        // each time.
        lock (_lock) _secrets.Write(RecordName, record.ToJson().ToJsonString());
    }

    public void Clear()
    {
        lock (_lock) _secrets.Delete(RecordName);
    }

    public void SetIntent(string sub, string circuit, long untilMs)
    {
        // A new intent overwrites any earlier one, so at most one intent is pending.
        lock (_lock) _secrets.Write(IntentName,
            new JsonObject { ["sub"] = sub, ["circuit"] = circuit, ["until"] = untilMs }.ToJsonString());
    }

    public bool TakeIntent(string sub, string circuit, long nowMs)
    {
        lock (_lock)
        {
            var raw = _secrets.Read(IntentName);
            if (raw == null) return false;
            // The intent is deleted before it is parsed or checked. Any take consumes it, even one
            // that is malformed, expired or for another sub or circuit.
            _secrets.Delete(IntentName);
            var o = AccountLifecycleParse.Object(raw);
            if (o == null || !o.TryGetPropertyValue("until", out var u) ||
                u is not JsonValue v || !v.TryGetValue<long>(out var until)) return false;
            // The window includes its end. With until=1000, now=1000 returns true and now=1001
            // returns false.
            return JsonRead.Str(o, "sub") == sub && JsonRead.Str(o, "circuit") == circuit && nowMs <= until;
        }
    }
}

/// <summary>The portable part of a pending owner-signup draft.</summary>
/// <remarks>
/// No password, no credential, no assertion, no one-time token: only the
/// signup inputs, the idempotency key and where the draft was made.
/// </remarks>
public sealed record OwnerSignupDraft(
    string Product,
    string CompanyName,
    string Country,
    string BusinessType,
    string Locale,
    string Timezone,
    string IdempotencyKey,
    string Brand,
    string Cloud,
    long CreatedAtMs)
{
    /// <summary>The snapshot replayed as the fresh bearer call's body.</summary>
    public BootstrapInput ToInput() => new(CompanyName, Country, BusinessType, Locale, Timezone, Product);

    public JsonObject ToJson() => new()
    {
        ["product"] = Product,
        ["companyName"] = CompanyName,
        ["country"] = Country,
        ["businessType"] = BusinessType,
        ["locale"] = Locale,
        ["timezone"] = Timezone,
        ["idempotencyKey"] = IdempotencyKey,
        ["brand"] = Brand,
        ["cloud"] = Cloud,
        ["createdAtMs"] = CreatedAtMs
    };

    /// <summary>Strict decode: missing product / idempotency key → null.</summary>
    public static OwnerSignupDraft? FromJson(JsonObject o)
    {
        if (JsonRead.NonBlank(o, "product") is not { } product) return null;
        if (JsonRead.NonBlank(o, "idempotencyKey") is not { } idem) return null;
        var created = 0L;
        // A missing or non-integer createdAtMs stays 0.
        if (o.TryGetPropertyValue("createdAtMs", out var c) && c is JsonValue v) v.TryGetValue(out created);
        return new OwnerSignupDraft(
            product, JsonRead.Str(o, "companyName") ?? "", JsonRead.Str(o, "country") ?? "",
            JsonRead.Str(o, "businessType") ?? "", JsonRead.Str(o, "locale") ?? "",
            JsonRead.Str(o, "timezone") ?? "", idem,
            JsonRead.Str(o, "brand") ?? "", JsonRead.Str(o, "cloud") ?? "", created);
    }
}

/// <summary>
/// <see cref="IOwnerSignupDraftStore"/> over an <see cref="ISecretStore"/> — one
/// secret per product.
/// </summary>
public sealed class SecretOwnerSignupDraftStore : IOwnerSignupDraftStore
{
    private ISecretStore _secrets;

    public SecretOwnerSignupDraftStore(ISecretStore secrets)
    {
        _secrets = secrets;
    }

    /// <summary>
    /// The product string is appended as is, so each distinct product value gets its own secret.
    /// </summary>
    public static string NameOf(string product) => "account.owner-signup." + product;

    public OwnerSignupDraft? Load(string product)
    {
        var d = OwnerSignupDraft.FromJson(AccountLifecycleParse.Object(_secrets.Read(NameOf(product)) ?? ""));
        // A draft whose own product field differs from the requested product is treated as absent.
        return (d != null && d.Product == product) ? d : null;
    }

    public void Save(OwnerSignupDraft draft)
    {
        // Saving again for the same product replaces its earlier draft.
        _secrets.Write(NameOf(draft.Product), draft.ToJson().ToJsonString());
    }

    public void Clear(string product)
    {
        _secrets.Delete(NameOf(product));
    }
}
