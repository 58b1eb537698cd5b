namespace Garvora.Chat.Guest;

/// <summary>A location's support-ticket settings, part of the chat settings.</summary>
public sealed record GuestSupportSettings
{
    public IReadOnlyList<GuestSupportCategory> Categories { get; init; } = [];
}

/// <summary>A ticket category: its id, name, the ref kind it suggests and the fields it asks for.</summary>
public sealed record GuestSupportCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string RefKind { get; init; } = "";
    public IReadOnlyList<GuestSupportCategoryField> Fields { get; init; } = [];
}

/// <summary>One field of a category: "select" fields take one of <see cref="Options"/>.</summary>
public sealed record GuestSupportCategoryField
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool Required { get; init; }
    public IReadOnlyList<string> Options { get; init; } = [];
}

/// <summary>The answer to a ticket save.</summary>
public sealed record GuestTicketResult
{
    public string ConversationId { get; init; } = "";
}
