/*
 * Checks how a window's view values are resolved from a parsed view spec, a stored person envelope
 * and this device's values. Each test builds the spec with Spec(), fills an envelope string with
 * Envelope, and reads it through Envelopes.ReadWindow. OkOrNull unwraps a good read before
 * ViewResolver.Resolve layers preset, overrides and device values. The store tests keep their file
 * under a temporary directory unique to the test instance, and Dispose deletes that directory with
 * everything in it.
 */
using Garvora.UiPersonalization;

namespace Garvora.Tests.UiPersonalization;

public sealed class ViewPresetTests : IDisposable
{
    /// <summary>
    /// The tests depend on these facts: "name" is locked in columns, and rowHeight is the only
    /// device-scoped option, with a range of 24 to 64. Presets differ only in density and columns.
    /// The prior baseline b1 changes only standard's density to compact.
    /// </summary>
    const string SpecJson = """
        {"version":1,"id":"crm.deals","baselineVersion":"b2",
         "options":[
           {"id":"density","kind":"enum","values":["compact","comfortable"]},
           {"id":"columns","kind":"columns","values":["name","amount","owner"],"lockedValues":["name"]},
           {"id":"rowHeight","kind":"number","scope":"device","min":24,"max":64}],
         "presets":{
           "standard":{"density":"comfortable","columns":["name","amount"]},
           "simple":{"density":"comfortable","columns":["name"]},
           "detailed":{"density":"compact","columns":["name","amount","owner"]}},
         "priorBaselines":[{"baselineVersion":"b1","presets":{"standard":{"density":"compact"}}}]}
        """;

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own directory and store
    /// file.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "uip-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    /// <summary>
    /// Parse returns null for a spec it refuses, so the ! here claims this spec is accepted.
    /// </summary>
    static ViewSpec Spec() => ViewSpec.Parse((Dictionary<string, object?>?)PrefJson.Parse(SpecJson))!;

    /// <summary>
    /// With three dollar signs, only {{{ }}} interpolates and the JSON braces stay literal. The
    /// overrides text is pasted in raw, so passing "[]" makes overrides an array.
    /// </summary>
    static string Envelope(string preset, string baseline, string overrides) => $$$"""
        {"schema":"ui-preference/v1","doc":"window","rev":3,
         "writer":{"actorId":"u42","deviceId":"dev-0001"},
         "data":{"preset":"{{{preset}}}","specVersion":"1","baselineVersion":"{{{baseline}}}","overrides":{{{overrides}}}}}
        """;

    [Fact]
    public void Preset_is_resolved_for_a_window_with_person_overrides_and_this_devices_values()
    {
        var spec = Spec();
        var store = new PersonalizationStore(Path.Combine(_dir, PersonalizationStore.FileName));
        var id = new PrefIdentity("garvora.app", "t1", "u42", "crm", store.DeviceId());
        // SetDeviceValue returns null on success and an error code string otherwise.
        Assert.Null(store.SetDeviceValue(id, spec, "rowHeight", 40.0));
        var envelope = Envelopes.OkOrNull(Envelopes.ReadWindow(
            Envelope("simple", "b2", """{"density":"compact","rowHeight":30,"bogus":1}""")))!;

        // Passing null for the legacy view makes the envelope the only person source. The last
        // argument is the device layer.
        var view = Assert.IsType<EffectiveView.Doc>(ViewResolver.Resolve(spec, envelope, null!, store.DeviceValues(id, spec.NodeId)!));

        Assert.Equal("simple", view.Preset);
        Assert.True(view.Customized);
        // The override's compact replaces the simple preset's comfortable. That is why Customized
        // is true.
        Assert.Equal("compact", view.Values["density"]);
        Assert.Equal(new object?[] { "name" }, (List<object?>)view.Values["columns"]);
        // The device layer gives 40, and the envelope's rowHeight of 30 is dropped.
        Assert.Equal(40.0, view.Values["rowHeight"]);
        // A device-scoped key in the person's document never moves the device layer.
        Assert.Equal(["bogus", "rowHeight"], view.Ignored);
        // b2 is the spec's current baseline, so no rebasing takes place.
        Assert.False(view.Rebaselined);
    }

    [Fact]
    public void Stored_window_envelope_is_refused_by_shape_and_schema()
    {
        // Blank or whitespace-only text counts as no stored envelope, not as a refused one.
        Assert.IsType<EnvelopeRead.Absent>(Envelopes.ReadWindow("  "));
        Assert.Equal(new EnvelopeRead.Rejected("malformed"), Envelopes.ReadWindow("{\"schema\":"));
        Assert.Equal(new EnvelopeRead.Rejected("malformed"), Envelopes.ReadWindow("[1]"));
        // Only the schema tag differs from a good envelope, so the reader reports this case apart
        // from malformed.
        Assert.Equal(new EnvelopeRead.Rejected("schema_unsupported"),
            Envelopes.ReadWindow(Envelope("simple", "b2", "{}").Replace("ui-preference/v1", "ui-preference/v2")));
        // ReadWindow gets no spec, yet an unknown preset name still makes the envelope malformed.
        Assert.Equal(new EnvelopeRead.Rejected("malformed"), Envelopes.ReadWindow(Envelope("fancy", "b2", "{}")));
        Assert.Equal(new EnvelopeRead.Rejected("malformed"), Envelopes.ReadWindow(Envelope("simple", "b2", "[]")));
    }

    [Fact]
    public void Custom_preset_takes_standard_and_old_baselines_are_pinned_or_rebased()
    {
        var spec = Spec();
        // The custom preset starts from standard. Because b1 is a known prior baseline, its values
        // are pinned over the current ones where b1 defines them.
        var pinned = (EffectiveView.Doc)ViewResolver.Resolve(spec, Envelopes.OkOrNull(Envelopes.ReadWindow(Envelope("custom", "b1", "{}")))!, null!);
        Assert.Equal("custom", pinned.Preset);
        Assert.Equal("compact", pinned.Values["density"]);                       // b1's standard
        Assert.Equal(new object?[] { "name", "amount" }, (List<object?>)pinned.Values["columns"]); // not in b1: current
        // A baseline found in priorBaselines is pinned, not rebased.
        Assert.False(pinned.Rebaselined);

        // b0 is neither current nor prior, so the current detailed preset is used and the view is
        // flagged as rebaselined.
        var gone = (EffectiveView.Doc)ViewResolver.Resolve(spec, Envelopes.OkOrNull(Envelopes.ReadWindow(Envelope("detailed", "b0", "{}")))!, null!);
        Assert.True(gone.Rebaselined);
        Assert.Equal("compact", gone.Values["density"]);
        // With no device layer passed, the device-scoped rowHeight gets no entry at all, not even
        // its min.
        Assert.False(gone.Values.ContainsKey("rowHeight"));

        var legacy = new LegacyView("simple", new() { ["density"] = "compact" }, true);
        // With no envelope and a legacy view, the result is the Legacy variant, not a Doc.
        Assert.IsType<EffectiveView.Legacy>(ViewResolver.Resolve(spec, null!, legacy));
    }

    [Fact]
    public void Option_values_are_checked_before_they_are_stored()
    {
        var spec = Spec();
        var columns = spec.Options.Single(o => o.Id == "columns");
        // The list lacks the locked "name", which is reported ahead of any other check.
        Assert.Equal("required_hidden", ViewSpec.CheckOptionValue(columns, new List<object?> { "amount" }));
        // "x" is also not an allowed value, but the duplicate is reported first.
        Assert.Equal("value_duplicate", ViewSpec.CheckOptionValue(columns, new List<object?> { "x", "x" }));
        Assert.Equal("value_not_allowed", ViewSpec.CheckOptionValue(columns, new List<object?> { "name", "x" }));
        // A null entry fails on type even though the other entry is valid.
        Assert.Equal("value_type", ViewSpec.CheckOptionValue(columns, new List<object?> { "name", null }));

        var store = new PersonalizationStore(Path.Combine(_dir, PersonalizationStore.FileName));
        var id = new PrefIdentity("garvora.app", "t1", "u42", "crm", store.DeviceId());
        Assert.Equal("not_device_scope", store.SetDeviceValue(id, spec, "density", "compact"));
        // 80 exceeds the option's max of 64.
        Assert.Equal("value_out_of_range", store.SetDeviceValue(id, spec, "rowHeight", 80.0));
        Assert.Equal("unknown_option", store.SetDeviceValue(id, spec, "nope", 1.0));
        Assert.Null(store.SetDeviceValue(id, spec, "rowHeight", 32.0));
        var writes = store.Writes;
        Assert.Null(store.SetDeviceValue(id, spec, "rowHeight", 32.0));
        // Storing the value it already holds adds no write to the store.
        Assert.Equal(writes, store.Writes);
    }

    [Fact]
    public void Spec_without_a_standard_preset_or_of_another_version_is_refused()
    {
        // Renaming standard removes the preset that custom views fall back to, so Parse refuses
        // the spec.
        Assert.Null(ViewSpec.Parse((Dictionary<string, object?>?)PrefJson.Parse(SpecJson.Replace("\"standard\":", "\"plain\":"))));
        Assert.Null(ViewSpec.Parse((Dictionary<string, object?>?)PrefJson.Parse(SpecJson.Replace("\"version\":1", "\"version\":2"))));
    }
}
