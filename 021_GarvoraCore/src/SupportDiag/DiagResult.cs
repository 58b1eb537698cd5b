namespace Garvora.Core.SupportDiag;

/// <summary>Результат отправки диагностики.</summary>
public abstract record DiagResult {
    /// <summary>
    /// Private so that outside code cannot derive through this constructor; the four nested records
    /// are the results Of maps each known send outcome onto, so callers can switch over just these
    /// cases.
    /// </summary>
    private DiagResult() { }

    /// <summary>Сводит исход отправки к результату.</summary>
    public static DiagResult Of(DiagSendOutcome o) => o switch {
        DiagSendOutcome.Done d when d.PosSent
            => d.Ref is { Length: > 0 } r
                ? new SelfSent(r, d.BridgeStatus is not null and not "sent" ? d.BridgeStatus : null)
                : d.BridgeStatus is not null and not "sent"
                    ? new SentBridgeIssue(d.BridgeStatus)
                    : new Sent(),
        DiagSendOutcome.Done d
            => new Failed(d.Parts.TryGetValue("pos", out var e) ? e : "error"),
        DiagSendOutcome.Failed f => new Failed(f.Code),
        _ => null!,
    };

    /// <summary>Pos принял заявку штатно (отправка завершена).</summary>
    public sealed record Sent() : DiagResult;

    /// <summary>Pos принял заявку, но мост вернул иной статус.</summary>
    public sealed record SentBridgeIssue(string BridgeStatus) : DiagResult;

    /// <summary>Не удалось отправить заявку.</summary>
    public sealed record Failed(string Reason) : DiagResult;

    /// <summary>Pos принял заявку и вернул ссылку на неё.</summary>
    public sealed record SelfSent(string Ref, string? BridgeStatus) : DiagResult;
}
