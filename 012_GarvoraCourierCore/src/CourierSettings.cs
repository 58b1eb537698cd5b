/*
 * Builds the courier settings view: each fixed navigation app becomes an option, selected when its
 * value matches the stored one, while share-location, autostart, name and version pass through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Courier.Core;

public sealed record CourierSettingsView(IReadOnlyList<CourierNavAppOption> NavApps, bool ShareLocation, bool? Autostart,
    string MyName, string Version);

public static class SettingsProjection
{
    public static readonly IReadOnlyList<(string Value, string Label)> NavApps = new[]
    {
        ("google", "Google Maps"),
        ("waze", "Waze"),
        ("yandex", "Yandex Navi"),
    };

    public static CourierSettingsView Of(CourierPrefs prefs, CourierUiState ui, bool? autostart,
        string? version = null) =>
        Of(prefs.NavApp, prefs.ShareLocation, ui, autostart, version);

    public static CourierSettingsView Of(string? navApp, bool shareLocation, CourierUiState ui, bool? autostart,
        string? version = null)
    {
        // The match is exact and case-sensitive, so a null or unrecognised stored value, such as
        // "Google", leaves every option unselected.
        var apps = NavApps.Select(n => new CourierNavAppOption(n.Value, n.Label, n.Value == navApp)).ToList();
        return new CourierSettingsView(apps, shareLocation, autostart, ui.MyName, version);
    }
}
