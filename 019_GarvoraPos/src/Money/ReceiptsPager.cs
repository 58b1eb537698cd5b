namespace Garvora.Pos.Money;

/// <summary>A window over the location's receipt history for a list screen: the current filter forward,
/// and the caller loads more pages in either direction while scrolling. The window never holds more
/// than <see cref="MaxCachedSummaries"/> sales, so the process keeps bounded memory however far back
/// the operator has scrolled.</summary>
public sealed class ReceiptsPager
{
    /// <summary>The most sale summaries held at once. Past it, paging in one direction drops the
    /// pages at the other end.</summary>
    public const int MaxCachedSummaries = 1000;

    private readonly ReceiptsHistory _history;
    private readonly int _pageSize;
    private readonly Func<DateTimeOffset>? _now;
    private readonly TimeZoneInfo? _zone;

    /// <summary>The cursor each page is queried after: [0] is null and opens the filtered list, [i]
    /// starts page i. Grows by one entry per page loaded past the end; <see cref="Reset"/> starts it
    /// over with one entry.</summary>
    private readonly List<ReceiptPageCursor?> _starts = [];
    /// <summary>The summary count of each page loaded so far, parallel to <see cref="_starts"/>; the
    /// counts before the first cached page give the window's offset.</summary>
    private readonly List<int> _sizes = [];
    /// <summary>The contiguous cached pages, each tagged with its index: index p is queried after
    /// _starts[p], so evicting either end keeps the rest reachable forward.</summary>
    private readonly LinkedList<(int Index, ReceiptPage Page)> _window = new();
    /// <summary>The query continuation after the last cached page; null while the end of the list is
    /// cached or before the first <see cref="Reset"/>.</summary>
    private ReceiptPageCursor? _tailNext;
    private Receipt? _selected;

    /// <summary>The filter the window was built for — rebuild it through <see cref="Reset"/> or the
    /// paging is stale; a new filter until the first reset.</summary>
    public ReceiptFilter Filter { get; private set; } = new();

    public ReceiptsPager(ReceiptsHistory history, int pageSize = ReceiptsHistory.DefaultPageSize, Func<DateTimeOffset>? now = null, TimeZoneInfo? zone = null)
    {
        _history = history;
        // Same clamp as QueryPage, so the page size stored here is the one each query actually
        // uses.
        _pageSize = Math.Clamp(pageSize, 1, ReceiptsHistory.MaxPageSize);
        _now = now;
        _zone = zone;
    }

    /// <summary>The query source behind the window — for connection health, not for issuing queries.</summary>
    public ReceiptsHistory History => _history;

    /// <summary>Every loaded summary, newest first, across the cached pages.</summary>
    public IReadOnlyList<ReceiptSummary> Window => [.. _window.SelectMany(p => p.Page.Items)];

    /// <summary>The sales currently held across loaded pages.</summary>
    public int Cached => _window.Sum(p => p.Page.Items.Count);

    /// <summary>Summaries that precede the loaded window, summed from the page counts only.</summary>
    public int WindowStart
    {
        get
        {
            var first = _window.First;
            // The offset is the sum of the sizes of the evicted front pages. With 100 per page and
            // index 3 first, it is 300.
            return first == null ? 0 : _sizes.Take(first.Value.Index).Sum();
        }
    }

    /// <summary>True while the query has rows past the last loaded page.</summary>
    public bool HasMore => _tailNext != null;

    /// <summary>True once there is anything before the loaded window — paging back has somewhere to go.</summary>
    public bool HasPrevious => _window.First is { Value.Index: > 0 };

    /// <summary>The receipt last loaded by <see cref="Select"/>; null when none is loaded.</summary>
    public Receipt? Selected => _selected;

    /// <summary>Start over on <paramref name="filter"/> and return the first page.</summary>
    public IReadOnlyList<ReceiptSummary> Reset(ReceiptFilter filter)
    {
        // Filter is set before Query runs, because Query reads it.
        Filter = filter;
        _starts.Clear();
        _sizes.Clear();
        _window.Clear();
        _tailNext = null;
        var page = Query(null);
        _starts.Add(null);
        _sizes.Add(page.Items.Count);
        _window.AddLast((0, page));
        _tailNext = page.Next;
        return page.Items;
    }

    /// <summary>Appends the next page, evicting from the front past the cap; false when there is nothing to load.</summary>
    public bool LoadMore()
    {
        // The method returns false before the first Reset and once the end of the list is cached.
        if (_tailNext is null || _window.Last == null) return false;
        var index = _window.Last.Value.Index + 1;
        var cursor = _tailNext;
        var page = Query(cursor);
        // A new page past all seen pages extends the lists. Otherwise a page evicted from the back
        // is being reloaded, and its cursor and size are overwritten with the fresh read.
        if (index == _starts.Count)
        {
            _starts.Add(cursor);
            _sizes.Add(page.Items.Count);
        }
        else
        {
            _starts[index] = cursor;
            _sizes[index] = page.Items.Count;
        }
        _window.AddLast((index, page));
        _tailNext = page.Next;
        // One page always stays loaded, even a page that alone is past the cap: the end the operator
        // paged into is the one they can read, whatever got evicted behind it.
        while (Cached > MaxCachedSummaries && _window.Count > 1) _window.RemoveFirst();
        return true;
    }

    /// <summary>Prepends the page before the loaded window, evicting from the back past the cap; false
    /// when the window already starts at the top. Prepended records shift the window's offset down,
    /// so callers that page their positions too re-read <see cref="WindowStart"/> after this.</summary>
    public bool LoadPrevious()
    {
        var first = _window.First;
        // Index 0 is the top of the list, so there is nothing before it.
        if (first == null || first.Value.Index == 0) return false;
        var index = first.Value.Index - 1;
        var page = Query(_starts[index]);
        // A reloaded page may differ in size, and WindowStart sums these sizes.
        _sizes[index] = page.Items.Count;
        _window.AddFirst((index, page));
        while (Cached > MaxCachedSummaries && _window.Count > 1)
        {
            _window.RemoveLast();
            // Once the back page is dropped, the continuation becomes the new last page's Next, so
            // LoadMore reloads the dropped page.
            _tailNext = _window.Last!.Value.Page.Next;
        }
        return true;
    }

    /// <summary>Loads the receipt with this id for the details view; null when it is gone.</summary>
    public Receipt? Select(string receiptId)
    {
        _selected = _history.Details(receiptId);
        return _selected;
    }

    public void ClearSelection() => _selected = null;

    /// <summary>
    /// The clock is read again for every page query.
    /// </summary>
    private ReceiptPage Query(ReceiptPageCursor? after) => _history.QueryPage(Filter, after, _pageSize, _now?.Invoke(), _zone);
}
