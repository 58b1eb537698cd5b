/*
 * An immutable visitor profile whose string properties default to empty rather than null.
 */
namespace Garvora.Chat.Guest;

public sealed record GuestVisitor
{
    public string VisitorId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Lang { get; init; } = "";
    public string Channel { get; init; } = "";
}
