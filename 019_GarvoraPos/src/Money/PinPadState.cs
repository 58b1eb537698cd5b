/*
 * Requests the PIN pad can take form a closed record hierarchy, and PinPadUiState pairs the active
 * request with the typed value, a busy flag and an error message.
 */
namespace Garvora.Pos.Money;

/// <summary>
/// PIN 패드 요청 종류 (sealed record 계층).
/// </summary>
public abstract record PinPadRequest
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the set of request
    /// kinds stays fixed.
    /// </summary>
    private PinPadRequest() { }

    /// <summary>
    /// Switch carries no data, so one shared Instance is enough; being a record, any new Switch
    /// still compares equal to it.
    /// </summary>
    public sealed record Switch : PinPadRequest { public static readonly Switch Instance = new(); }
    public sealed record Approve(ApprovalKind Kind, string? Detail = null) : PinPadRequest;
    public sealed record ItemEdit(string ItemName) : PinPadRequest;
    public sealed record MenuPeriod : PinPadRequest;
    public sealed record BarcodeBind(string Code) : PinPadRequest;
}

public sealed record PinPadUiState(PinPadRequest? Request = null, string Value = "", bool Busy = false, string? Error = null);
