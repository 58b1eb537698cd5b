namespace Garvora.Tsd.Egais;

/// <summary>Ответ Api2/Waybill/Status: <c>{"Found": true, "Accepted": true}</c>.</summary>
public sealed record EgaisDocStatus(
    bool Found,
    bool Accepted,
    string? Comment)
{
}
