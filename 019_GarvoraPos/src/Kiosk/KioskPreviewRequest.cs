/*
 * Carries a kiosk preview request, plus a closed Ok-or-Err result type for parsing values.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Kiosk;

public sealed record KioskPreviewRequest(
    string PreviewId,
    string Domain,
    string LocationId,
    string Mode,
    JsonObject? Config = null,
    KioskPreviewTarget? Target = null,
    long? Seq = null,
    string? Revision = null)
{
    /// <summary>
    /// Builds a frame from PreviewId, LocationId, Mode and Config only, leaving out Domain, Target,
    /// Seq and Revision.
    /// </summary>
    public KioskPreviewFrame Frame() => new(PreviewId, LocationId, Mode, Config);
}

public abstract record KioskPreviewParse<T>
{
    /// <summary>
    /// The private constructor lets only the nested Ok and Err records derive, so a parse result is
    /// always one of the two.
    /// </summary>
    private KioskPreviewParse() { }

    public sealed record Ok(T Value) : KioskPreviewParse<T>;
    public sealed record Err(string Error) : KioskPreviewParse<T>;
}
