namespace Garvora.Tsd.Marking;

/// <summary>Neutral keys into the assets — print-epl's <c>StubTextKeys</c> idiom.</summary>
public sealed class MarkingTextKeys : IMarkingTexts
{
    public static readonly MarkingTextKeys Instance = new();
    /// <summary>Not a failure to display. Any OTHER verdict shows its word plus the detail.</summary>
    public string Verdict(MarkingVerdictKind kind) => kind == MarkingVerdictKind.Ok ? "" : "v:" + kind;
    public string NeedNetwork => "needNetwork";
    public string BoxUnknown(string sscc) => "boxUnknown:" + sscc;
    public string BoxDisaggregated(string sscc) => "boxDisaggregated:" + sscc;
    public string BoxFailed(string reason) => "boxFailed:" + reason;
    public string BoxAccepted(string sscc) => "boxAccepted:" + sscc;
    public string BoxMixed(string sscc) => "boxMixed:" + sscc;
    /// <summary>
    /// The key joins the sscc and the count with colons; a reader splitting on colons depends on
    /// neither containing one.
    /// </summary>
    public string BoxNotInUpd(string sscc, int n) => $"boxNotInUpd:{sscc}:{n}";
    public string BoxSkipped(string sscc, int n) => $"boxSkipped:{sscc}:{n}";
}
