namespace Garvora.UiPersonalization;

using System.Collections.Generic;

/// <summary>The <c>ui-preference/v1</c> wire contract: the fixed, generic shape the web + phone
/// agree on, so apps and node identities can change later while old clients keep working.</summary>
public static class PrefContract
{
    /// <summary>
    /// These are fixed wire identifiers that web and phone both match on. Changing one breaks older
    /// clients instead of extending the contract.
    /// </summary>
    public const string PrefSchema = "ui-preference/v1";
    /// <summary>
    /// Device documents carry their own schema, kept apart from person preferences.
    /// </summary>
    public const string DeviceSchema = "ui-preference-device/v1";
    public const int ViewSpecVersion = 1;

    /// <summary>max option values per option (an option-context node's values list), max-keys-per-map-preference discipline.</summary>
    public const int MaxOptionValues = 64;

    /// <summary>Apps whose preferences the v1 service serves.</summary>
    public static readonly IReadOnlySet<string> ServerAppsV1 = new HashSet<string> { "admin", "crm", "sa", "studio" };

    /// <summary>Native apps served by the v1 service when native sync is on.</summary>
    public static readonly IReadOnlySet<string> ServerNativeAppsV1 = new HashSet<string> { "native-sip-phone" };

    /// <summary>Whether <paramref name="app"/> is served by the v1 service; native apps only
    /// when <paramref name="nativeSync"/> is on.</summary>
    public static bool Served(string app, bool nativeSync) =>
        ServerAppsV1.Contains(app) || (nativeSync && ServerNativeAppsV1.Contains(app));
}
