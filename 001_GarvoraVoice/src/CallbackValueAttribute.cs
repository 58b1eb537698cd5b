namespace Garvora.Core.Callbacks;

/// <summary>
/// Marks a wire DTO property with its place and its name in a callback's values,
/// e.g. <c>[CallbackValue(1, "itemId")]</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CallbackValueAttribute(int order, string name) : Attribute
{
    public int Order { get; } = order;
    public string Name { get; } = name;
}
