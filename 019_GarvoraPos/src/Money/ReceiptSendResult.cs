namespace Garvora.Pos.Money;

/// <summary>Результат отправки (ответ receipt-send). <see cref="Ok"/> — успех; ответ без `ok` считается успешным.
/// <see cref="Channel"/> — фактический канал из ответа, иначе запрошенный. <see cref="Sent"/> — сколько раз
/// копия отправлена. <see cref="Replay"/> — ответ на повтор уже выполненной операции.
/// Неуспех — не результат, а <see cref="ReceiptSendFailure"/>.</summary>
public sealed record ReceiptSendResult(bool Ok, string? Channel, string? Link, string? ToMasked, int Sent, bool Replay);
