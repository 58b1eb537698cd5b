namespace Garvora.Business.Leads;

/// <summary>One callback mark of <c>callbacks-status.json</c>: the status set on the lead and when.</summary>
public sealed record LeadMark(string Status, string At);
