using System.Text.Json.Nodes;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// A kiosk-settings preview frame (<c>kiosk:preview</c>): the admin Settings
/// studio composing against the LIVE kiosk. Only recognised, well-formed
/// frames survive; everything else is dropped.
/// </summary>
public sealed record KioskPreviewFrame(
    string PreviewId,
    string LocationId,
    string Mode,
    JsonNode? Config);
