using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.Controller;

/// <summary>
/// The eager read-back start's result: a confirmed pending read goes to the
/// register at once (<see cref="Pending"/> — the caller shows the issue pane);
/// otherwise the caller shows its <see cref="Refusal"/>.
/// </summary>
public sealed record FiscalFirstStartResult(FiscalFirstPending Pending, string Refusal);
