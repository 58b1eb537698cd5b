using Garvora.Device;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Orders.Taking.ReceiptApproval;

namespace Garvora.Pos.Host;

public sealed partial record LineNoteDraft
{
    /// <summary>Toggle selection for a preset.</summary>
    public LineNoteDraft Toggle(string preset)
    {
        HashSet<string> next = new(Selected, StringComparer.Ordinal);
        // Remove returns false when the preset is absent, and then it is added. The comparison is
        // ordinal and case-sensitive.
        if (!next.Remove(preset)) next.Add(preset);
        return this with { Selected = next };
    }
}

/// <summary>Гейт отмены позиций: спрашивает у UI причину и вид списания, при необходимости —
/// одобрение по PIN.</summary>
public sealed class TakingVoidGate(Func<string, Task<ReceiptApproval?>> requestApproval)
{
    private readonly Lock _lock = new();
    private TaskCompletionSource<VoidMeta?>? _waiter;

    /// <summary>Текущий вопрос для UI; <c>null</c> — вопроса нет.</summary>
    public StateCell<VoidAsk?> Ask { get; } = new(null);

    /// <summary>Спросить мету отмены. Новый вопрос снимает предыдущий ответом <c>null</c>;
    /// <c>null</c> — отмена действия.</summary>
    public async Task<VoidMeta?> GateAsync(VoidAsk ask)
    {
        VoidMeta meta = new();
        if (ask.Policy.Asks)
        {
            TaskCompletionSource<VoidMeta?> tcs;
            // Under the lock a still-pending ask is resolved with null, so its caller sees a
            // cancel, before the new waiter is stored. RunContinuationsAsynchronously keeps the
            // awaiting caller from running inline on the thread that calls Answer.
            using (_lock.EnterScope()) { _waiter?.TrySetResult(null); tcs = new(TaskCreationOptions.RunContinuationsAsynchronously); _waiter = tcs; }
            // The ask is published after the waiter is stored, so an immediate Answer finds it.
            Ask.Value = ask;
            // A null answer cancels the whole action, and the PIN step is never reached.
            if (await tcs.Task.ConfigureAwait(false) is not { } m) return null;
            meta = m;
        }

        // The PIN step runs even when the policy asks nothing; then the approval is added to a
        // default meta.
        if (ask.NeedPin)
        {
            if (await requestApproval(string.Join(", ", ask.Names)).ConfigureAwait(false) is not { } approval) return null;
            meta = meta with { Approval = approval };
        }

        return meta;
    }

    /// <summary>Ответ UI: <c>null</c> — отмена действия.</summary>
    public void Answer(VoidMeta? meta)
    {
        // The ask is cleared before resolving, so the UI closes even when no waiter is pending.
        Ask.Value = null;
        TaskCompletionSource<VoidMeta?>? waiter;
        // The waiter is swapped out under the lock, so each answer resolves at most one waiter; a
        // repeated Answer finds null.
        using (_lock.EnterScope()) { waiter = _waiter; _waiter = null; }
        waiter?.TrySetResult(meta);
    }

    /// <summary>Мета из ответа: пустая причина → без причины; вид списания — только если политика
    /// дает выбор.</summary>
    public static VoidMeta Compose(PosVoidPolicy policy, string reason, VoidDisposition disposition) =>
        new(string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(), policy.WasteChoice ? disposition : null);

    /// <summary>Предел длины причины.</summary>
    public const int ReasonMax = 200;

    /// <summary>Подтверждение доступно: причина не обязательна или введена.</summary>
    public static bool CanConfirm(PosVoidPolicy policy, string reason) => !policy.RequireReason || !string.IsNullOrWhiteSpace(reason);

    /// <summary>Кнопки причин: активные причины отмены из справочника <c>return_reasons</c> — иначе
    /// запасной список.</summary>
    public static IReadOnlyList<string> ReasonChips(IReadOnlyList<ReturnReasonDef> reasons, string locale, IReadOnlyList<string> fallback) =>
        reasons.Count == 0 ? fallback : [.. ReturnReasons.Active(reasons, "cancel").Select(r => ReturnReasons.Label(reasons, r.Id, locale))];
}
