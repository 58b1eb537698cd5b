using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Orders.Taking.ReceiptApproval;

namespace Garvora.Pos.Host;

/// <summary>Хост политики отмены чека: вопрос, ждущий оператора, и расчёт решения над ним.
/// Экран читает <see cref="Ask"/> и отвечает через <see cref="Answer"/>; PIN запрашивается отдельно.</summary>
public sealed class TakingVoidGate
{
    /// <summary>Предел длины причины отмены.</summary>
    public const int ReasonMax = 200;

    private readonly Func<string, Task<ReceiptApproval?>> _requestApproval;
    private readonly Lock _lock = new();
    private TaskCompletionSource<VoidMeta?>? _waiter;

    public TakingVoidGate(Func<string, Task<ReceiptApproval?>> requestApproval) => _requestApproval = requestApproval;

    /// <summary>Ask, ждущий оператора; null — ничего не спрашивается.</summary>
    public Garvora.Device.StateCell<VoidAsk?> Ask { get; } = new(null);

    /// <summary>Задать вопрос и дождаться решения: null — отмена отказана, аутентификация не пройдена или отменена.
    /// Новый ask снимает ждущий прежний: его ожидание получает null.</summary>
    public async Task<VoidMeta?> GateAsync(VoidAsk ask)
    {
        // Starts with no reason, disposition or approval. It stays that way when the policy does
        // not ask, so only the PIN step can add to it.
        VoidMeta meta = new(null, null, null);
        if (ask.Policy.Asks)
        {
            TaskCompletionSource<VoidMeta?> waiter;
            using (_lock.EnterScope())
            {
                // An earlier ask that is still waiting gets null, so its caller returns as
                // declined instead of waiting forever.
                _waiter?.TrySetResult(null);
                // Continuations run asynchronously, so the thread that calls Answer and completes
                // this task does not also run the rest of GateAsync.
                waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiter = waiter;
            }
            // The ask is published only after the waiter is stored, so an Answer that follows it
            // always finds that waiter.
            Ask.Value = ask;
            VoidMeta? answered = await waiter.Task.ConfigureAwait(false);
            if (answered is null) return null;
            meta = answered;
        }

        if (ask.NeedPin)
        {
            // The PIN step runs even when the policy asks nothing. The approver gets the names
            // joined with ", ".
            ReceiptApproval? approval = await _requestApproval(string.Join(", ", ask.Names)).ConfigureAwait(false);
            if (approval is null) return null;
            meta = meta with { Approval = approval };
        }
        return meta;
    }

    /// <summary>Экран ответил: вопрос снимается, решение уходит ждущему.</summary>
    public void Answer(VoidMeta meta)
    {
        // The ask is cleared even when no waiter exists; in that case nothing else happens.
        Ask.Value = null;
        TaskCompletionSource<VoidMeta?>? waiter;
        using (_lock.EnterScope())
        {
            waiter = _waiter;
            _waiter = null;
        }
        waiter?.TrySetResult(meta);
    }

    /// <summary>Метаданные по ответу экрана: причина обрезается, а выбор списания есть только при его разрешении.</summary>
    public static VoidMeta Compose(PosVoidPolicy policy, string reason, VoidDisposition disposition)
    {
        string trimmed = reason.Trim();
        return new(trimmed.Length > 0 ? trimmed : null,
                   policy.WasteChoice ? disposition : null,
                   null);
    }

    /// <summary>Подтвердить можно: если причину требуют — она непуста.</summary>
    public static bool CanConfirm(PosVoidPolicy policy, string reason) => !policy.RequireReason || !string.IsNullOrWhiteSpace(reason);

    /// <summary>Подсказки причин экрана: есть справочник — его активные записи группы отмены на языке клиента;
    /// нет — запасной набор.</summary>
    public static IReadOnlyList<string> ReasonChips(IReadOnlyList<ReturnReasonDef> reasons, string? locale, IReadOnlyList<string> fallback)
    {
        // An empty catalog gives the fallback. A catalog with no active "cancel" entries gives an
        // empty list, not the fallback.
        if (reasons.Count <= 0) return fallback;
        IReadOnlyList<string> chips = ReturnReasons.Active(reasons, "cancel").Select(r => ReturnReasons.Label(reasons, r.Id, locale)).ToList();
        return chips;
    }
}
