using Garvora.Auth.Account;

namespace Garvora.Business.Account;

/// <summary>
/// Решение по компании после входа — повторное получение ответа bootstrap и выбор
/// экрана. Отдельно от <see cref="AccountSetup"/>: здесь ожидание, повтор, признак
/// недостоверности.
/// </summary>
public static class CompanyCheck
{
    /// <summary>
    /// Повторы ответа компании: первая попытка и два повтора. Больше — значит сервер
    /// не отвечает по форме и не лечится паузами, а невнятный отказ нельзя крутить
    /// вечно.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Потолок любой паузы между попытками.
    /// </summary>
    public static readonly TimeSpan MaxPause = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Сколько ждать первую страницу списка точек.
    /// </summary>
    public static readonly TimeSpan LocationsWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Решение, спрашивать ли компанию. <c>locations</c>
    /// не ноль или не владелец — совет не нужен; список ещё грузится — его ждут.
    /// </summary>
    public static CompanyGate Gate(bool isOwner, bool locationsLoading,
                                   bool locationsFailed, int locationsCount) =>
        !isOwner || locationsCount > 0
            ? CompanyGate.Skip
            : locationsLoading
                ? CompanyGate.Wait
                : locationsFailed
                    ? CompanyGate.AskUncertain
                    : CompanyGate.Ask;

    /// <summary>
    /// Пауза перед следующей попыткой; секунды retry-after сервера — как есть, но не
    /// больше <see cref="MaxPause"/>.
    /// </summary>
    public static TimeSpan PauseBefore(int attempt, AccountApiFailure? failure)
    {
        var hinted = failure?.RetryAfterSec;
        // A positive retry-after hint replaces the schedule; otherwise attempt 1 waits 1 s and
        // later attempts wait 3 s. A hint of 12 s is capped at 5 s.
        var pause = hinted is > 0
            ? TimeSpan.FromSeconds(hinted.Value)
            : TimeSpan.FromSeconds(attempt <= 1 ? 1 : 3);
        return pause > MaxPause ? MaxPause : pause;
    }

    /// <summary>
    /// Стоит ли повтор: сеть 0, таймаут/429/5xx, невнятный ответ и то, что сервер сам
    /// отметил как повторяемое. Прочее — решение
    /// самого сервера: повтор только вернёт тот же отказ.
    /// </summary>
    public static bool Retryable(AccountApiFailure failure) =>
        failure.Retryable
        || failure.Status is >= 500 or 0 or 408 or 429
        || failure.Code == "invalid_response";

    /// <summary>
    /// Опрос: первый достоверный ответ, иначе повтор с паузой.
    /// </summary>
    public static async Task<CompanyCheckResult> RunAsync(
        Func<CancellationToken, Task<BootstrapReply>> check,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken ct = default)
    {
        // The delay is injectable so tests can skip real waits. Cancellation from either delegate
        // propagates.
        delay ??= Task.Delay;
        for (var attempt = 1; ; attempt++)
        {
            AccountApiFailure? failure = null;
            // Retrying is the default, so thrown exceptions and replies of no known kind are
            // retried. Only a Failed reply can stop early.
            var retry = true;
            string reason;
            try
            {
                switch (await check(ct).ConfigureAwait(false))
                {
                    case BootstrapReply.Completed done:
                        // Completed, Absent and InProgress are trustworthy answers and end the
                        // loop on any attempt.
                        return new CompanyCheckResult(CompanyCheckKind.Completed, done, attempt, "completed");
                    case BootstrapReply.Absent none:
                        return new CompanyCheckResult(CompanyCheckKind.Setup, none, attempt, "absent");
                    case BootstrapReply.InProgress running:
                        return new CompanyCheckResult(CompanyCheckKind.Setup, running, attempt,
                                                      "in_progress:" + running.Status);
                    case BootstrapReply.Failed refused:
                        // The failure is kept so its retry-after feeds the next pause. Other paths
                        // leave it null and use the fixed schedule.
                        failure = refused.Failure;
                        retry = Retryable(refused.Failure);
                        reason = $"отказ {refused.Failure.Status} {refused.Failure.Code}";
                        break;
                    default:
                        reason = "нет сессии владельца";
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                reason = $"{ex.GetType().Name}: {ex.Message}";
            }

            // With three attempts and no hints, the total wait is 1 s + 3 s = 4 s before Unknown
            // is returned with the last reason.
            if (!retry || attempt >= MaxAttempts)
            {
                return new CompanyCheckResult(CompanyCheckKind.Unknown, null, attempt, reason);
            }

            await delay(PauseBefore(attempt, failure), ct).ConfigureAwait(false);
            failure = null;
        }
    }
}

/// <summary>Суждение гейта: ждать, не спрашивать или спрашивать.</summary>
public enum CompanyGate
{
    /// <summary>Спрашивать не нужно.</summary>
    Skip,
    /// <summary>Список точек ещё грузится — ждать.</summary>
    Wait,
    /// <summary>Сервер достоверно сказал «точек нет».</summary>
    Ask,
    /// <summary>Список точек не загрузился, но компанию всё равно спросить можно.</summary>
    AskUncertain,
}

/// <summary>
/// Итог опроса. Достоверным считается только <see cref="CompanyCheckKind.Completed"/> и
/// <see cref="CompanyCheckKind.Setup"/>. <see cref="CompanyCheckKind.Unknown"/> —
/// отказ после всех попыток.
/// </summary>
public sealed record CompanyCheckResult(
    CompanyCheckKind Kind,
    BootstrapReply? Reply,
    int Attempts,
    string Reason);

/// <summary>Суждение по компании; <see cref="Unknown"/> — не основа для выводов.</summary>
public enum CompanyCheckKind
{
    Completed,
    Setup,
    /// <summary>
    /// This covers exhausted attempts as well as a refusal judged not retryable.
    /// </summary>
    Unknown,
}
