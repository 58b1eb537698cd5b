/*
 * Declares receiving row statuses, local scan event outcomes and invoice match results.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

public enum RowStatus
{
    Waiting,
    Short,
    Match,
    Over,
    Extra,
    Unknown,
}

public enum LocalEvent
{
    Ok,
    Extra,
    OverPlan,
}

public enum InvoiceMatch
{
    Matched,
    Ambiguous,
    New,
}
