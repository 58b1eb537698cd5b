using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// Полезная нагрузка экрана покупателя: обычные строки плюс необязательные
/// фреймы. Строки — то, что уходит в мост сегодня, и старый драйвер принимает
/// только их; Screen и Ticket его просто не получают, и он ведёт себя как раньше.
/// </summary>
public sealed record CustomerDisplayPayload
{
    /// <summary>
    /// Canonical JSON is captured once at construction, and equality and hashing use only this
    /// text, never the live objects.
    /// </summary>
    private readonly string _screenCanonical;
    private readonly string _ticketCanonical;

    public CustomerDisplayPayload(
        IReadOnlyList<string> Lines,
        JsonObject? Screen = null,
        JsonObject? Ticket = null)
    {
        this.Lines = Lines;
        this.Screen = Screen;
        this.Ticket = Ticket;
        // A missing frame becomes an empty string, which never equals a serialized object, since
        // that is at least "{}".
        _screenCanonical = Screen?.ToJsonString() ?? "";
        _ticketCanonical = Ticket?.ToJsonString() ?? "";
    }

    public IReadOnlyList<string> Lines { get; init; }
    public JsonObject? Screen { get; init; }
    public JsonObject? Ticket { get; init; }

    // JsonObject сравнивается по ссылке, так что record сравнивал бы два «одинаковых» снимка
    // как разные и рисовал кадр заново на каждый тик покупателя.
    public bool Equals(CustomerDisplayPayload? o) =>
        o is not null
        && Lines.SequenceEqual(o.Lines)
        && _screenCanonical == o._screenCanonical
        && _ticketCanonical == o._ticketCanonical;

    /// <summary>
    /// Equal payloads always have equal line counts, so hashing by count stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Lines.Count, _screenCanonical, _ticketCanonical);

    /// <summary>
    /// The constructor is written by hand, so no positional deconstructor is generated; this one
    /// restores it.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<string> Lines, out JsonObject? Screen, out JsonObject? Ticket)
    {
        Lines = this.Lines;
        Screen = this.Screen;
        Ticket = this.Ticket;
    }
}
