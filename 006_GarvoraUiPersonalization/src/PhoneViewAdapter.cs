namespace Garvora.UiPersonalization;

using System.Collections.Generic;
using System.Linq;

/// <summary>The native phone's settings mapped onto the view model, so its Level switch
/// sits in the same preset vocabulary as every web screen's: <c>simple</c>/<c>normal</c>/<c>all</c>
/// ↔ the standard named presets plus <c>custom</c>. These helpers are how the phone's state
/// is read and written as a view envelope on the preference service.</summary>
public static class PhoneViewAdapter
{
    /// <summary>
    /// The node id is the app name plus .settings, and Document is that id under windows/.
    /// </summary>
    public const string NodeId = "native-sip-phone.settings";
    public const string App = "native-sip-phone";

    /// <summary>The existing phone document other surfaces already read/write.</summary>
    public const string Document = "windows/native-sip-phone.settings";

    /// <summary>
    /// Phone level names differ from the view presets: normal is standard and all is detailed.
    /// Custom has no phone level.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PhoneToView = new Dictionary<string, string>
    {
        ["simple"] = ViewPresets.Simple,
        ["normal"] = ViewPresets.Standard,
        ["all"] = ViewPresets.Detailed,
    };

    /// <summary>
    /// The inversion needs the mapped presets to stay distinct, or ToDictionary throws when the
    /// type is first used.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ViewToPhone =
        PhoneToView.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>The phone-level a window envelope's preset corresponds to, or null for
    /// no envelope, <c>custom</c>, or a preset with no phone level.</summary>
    public static string PhonePresetFromDoc(WindowEnvelope envelope)
    {
        if (envelope is null || envelope.Preset == ViewPresets.Custom) return null;
        return ViewToPhone.GetValueOrDefault(envelope.Preset);
    }

    /// <summary>The view-model preset to declare for a given phone level: the named preset when
    /// the level is not customized, <c>custom</c> once it is; null for an unknown level.</summary>
    public static string ViewPresetOf(string phonePreset, bool customized)
    {
        // A null level throws from TryGetValue. An unknown level gives null even when customized.
        if (!PhoneToView.TryGetValue(phonePreset, out var named)) return null;
        return customized ? ViewPresets.Custom : named;
    }
}
