using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// What was probed about the KKT before anything is issued: which one, whether it is reachable, a note for the
/// cashier, and whether the subject sign applies.
/// </summary>
public sealed record AdjustKktProbe(AdjustKkt Kkt, bool Reachable, string Note, bool SubjectSign);

/// <summary>One correction document of a pair: its kind and JSON body.</summary>
public sealed record AdjustCorrectionDoc(string Kind, JsonObject Body);
