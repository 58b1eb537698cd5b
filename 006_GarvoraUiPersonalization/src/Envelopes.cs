using System.Text.Json;

namespace Garvora.UiPersonalization;

/// Envelope READ / offline semantics (spec §3.4–3.5 / §8).

/// Outcome of reading the window envelope off storage; fields by state. Typed union
/// rather than null to keep call sites flat.
public abstract record EnvelopeRead
{
    public sealed record Absent : EnvelopeRead;        // nothing stored
    public sealed record Ok(WindowEnvelope Envelope) : EnvelopeRead;
    public sealed record Rejected(string Code) : EnvelopeRead;   // schema_unsupported | malformed
}

public static class Envelopes
{
    /// §5 read gate. Shape-first: an unknown `schema` is schema_unsupported and
    /// NEVER reaches the built-in spec (no migration, no preset-name guess, no
    /// overrides interpretation). Requires the pinned shape fields; doc must be
    /// window. Storage untouched.
    public static EnvelopeRead ReadWindow(string json)
    {
        // Null, empty or whitespace-only input counts as nothing stored, not as malformed.
        if (string.IsNullOrWhiteSpace(json)) return new EnvelopeRead.Absent();
        object? doc;
        try { doc = PrefJson.Parse(json); }
        catch (JsonException) { return new EnvelopeRead.Rejected("malformed"); }
        // Valid JSON that is not an object, such as an array or a bare string, is malformed.
        return doc is Dictionary<string, object?> obj
            ? ReadWindow(obj)
            : new EnvelopeRead.Rejected("malformed");
    }

    /// §5 read gate over a PARSED object (edge: reading from a
    /// {schema:'ui-preference/vX', …} with X != v1 gives schema_unsupported,
    /// not malformed).
    public static EnvelopeRead ReadWindow(Dictionary<string, object?>? raw)
    {
        if (raw is null) return new EnvelopeRead.Absent();
        var schema = PrefJson.Str(raw, "schema");
        // Schema is checked before any shape field. A missing schema or one without the
        // "ui-preference/" prefix is malformed; any other version under that prefix is
        // schema_unsupported.
        if (schema != "ui-preference/v1")
            return new EnvelopeRead.Rejected(
                schema?.StartsWith("ui-preference/", StringComparison.Ordinal) == true
                    ? "schema_unsupported"
                    : "malformed");
        // Every shape failure after the schema check returns this same "malformed" result.
        var shape = new EnvelopeRead.Rejected("malformed");
        if (PrefJson.Str(raw, "doc") != "window") return shape;
        var writer = PrefJson.Map(raw, "writer");
        if (writer is null) return shape;
        var data = PrefJson.Map(raw, "data");
        if (data is null) return shape;
        var preset = PrefJson.Str(data, "preset");
        // Only a named preset or the literal "custom" is accepted.
        if (preset is null || (!ViewPresets.Named.Contains(preset) && preset != "custom")) return shape;
        var rev = PrefJson.Num(raw, "rev");
        if (rev is null) return shape;
        var actorId = PrefJson.Str(writer, "actorId");
        if (actorId is null) return shape;                       // 'anon' | {Subject}
        var specVersion = PrefJson.Str(data, "specVersion");
        if (specVersion is null) return shape;
        var baselineVersion = PrefJson.Str(data, "baselineVersion");
        if (baselineVersion is null) return shape;
        var overridesIn = PrefJson.Map(data, "overrides");
        if (overridesIn is null) return shape;
        // Absent deviceId is allowed (anon window device may be unset).
        var device = PrefJson.Str(writer, "deviceId");
        // A missing deviceId is stored as an empty string instead of rejecting the envelope.
        return new EnvelopeRead.Ok(new WindowEnvelope(
            (int)rev.Value, actorId, device ?? "", specVersion, baselineVersion, preset,
            overridesIn));
    }

    /// Tolerant convenience returning null when nothing valid was read.
    public static WindowEnvelope? OkOrNull(EnvelopeRead r) =>
        r is EnvelopeRead.Ok ok ? ok.Envelope : null;
}
