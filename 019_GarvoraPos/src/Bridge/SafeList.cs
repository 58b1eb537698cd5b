namespace Garvora.Pos.Bridge;

/// <summary>A read-only copy of a list: the holder of the original can no longer change what a
/// published result lists, and a reader cannot cast it back to a mutable list.</summary>
public sealed class SafeList<T>(IEnumerable<T> items) : IReadOnlyList<T>
{
    private readonly T[] _items = [.. items];

    public T this[int index] => _items[index];
    public int Count => _items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
