using System.Collections.Concurrent;
using Garvora.Core.Cache;
using Garvora.Core.Json;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;
using FCSession = Garvora.Core.Session.ISessionProviding;

namespace Garvora.Pos.Data;

/// <summary>
/// Where a store's public menu document is looked for: the candidate documents in a stable order,
/// with the remembered winner put first.
/// </summary>
public static class MenuLoadPlan
{
  /// <summary>The language a locale maps to. Delegates to <see cref="HallRepository.LangOf"/>.</summary>
  public static string LangOf(string locale) => HallRepository.LangOf(locale);

  /// <summary>The candidate menu documents, in their stable order. Delegates to the single <see cref="HallRepository.MenuCandidates"/>.</summary>
  public static IReadOnlyList<string> Candidates(string cdnBase, string domainPrefix, string locale, string? brandLang = null)
    => HallRepository.MenuCandidates(cdnBase, domainPrefix, locale, brandLang);

  /// <summary>
  /// Put <paramref name="winner"/> first, keep every other candidate in its stable order. An empty
  /// or unknown winner is just the candidates in their stable order.
  /// </summary>
  public static IReadOnlyList<string> Ordered(IReadOnlyList<string> candidates, string? winner)
  {
    // A winner that is no longer a candidate is ignored. Example: candidates [a, b, c] with winner
    // c give [c, a, b].
    if (winner is null || !candidates.Contains(winner)) return candidates;
    var ordered = new List<string>(candidates.Count) { winner };
    ordered.AddRange(candidates.Where(c => c != winner));
    return ordered;
  }

  /// <summary>The winner record key. Per DOMAIN and per LANGUAGE.</summary>
  public static string WinnerKey(string domainPrefix, string locale) => $"pos-menu-winner/{domainPrefix}/{LangOf(locale)}";
}

/// <summary>The small record that says which menu document won, and when.</summary>
public sealed record MenuWinnerRecord : WireModel
{
  /// <summary>Full public URL of the winning menu document.</summary>
  public string Url { get; set; } = "";

  /// <summary>Wall clock at which we recorded this winner.</summary>
  public long FetchedAtMs { get; set; }
}

/// <summary>A decoded <see cref="CdnMenu"/>, stamped with when its winner was fetched. <c>FetchedAtMs</c> is <c>null</c> when the menu came from a candidate other than the recorded winner.</summary>
public sealed record CachedMenu(CdnMenu Menu, long? FetchedAtMs);

/// <summary>
/// Public menu document: try the candidates (winner first), decode once, remember the winner.
///
/// <para><b>Decode once.</b> The parse cache is small: it keeps the last few decoded menus against the
/// exact text they were decoded from.</para>
/// </summary>
public sealed class MenuRepository
{
  /// <summary>How many decoded menus the parse cache keeps.</summary>
  public const int ParsedCapacity = 4;

  public MenuRepository(IS3Storing s3, FCSession sessions, SwrCache? cache = null, TimeProvider? time = null)
  {
    _s3 = s3; _sessions = sessions; _cache = cache; _time = time;
  }

  readonly IS3Storing _s3;
  readonly FCSession _sessions;
  readonly SwrCache? _cache;
  readonly TimeProvider? _time;

  /// <summary>Winner records in RAM, by winner key.</summary>
  readonly ConcurrentDictionary<string, MenuWinnerRecord> _winners = new(StringComparer.Ordinal);

  /// <summary>Guards the parse cache.</summary>
  readonly object _parseGate = new();
  readonly LinkedList<ParsedMenu> _parsed = new();
  private long _fullParses; // Interlocked.
  /// <summary>How many real decodes have happened. A parse-cache HIT is not counted.</summary>
  public long FullParses => Interlocked.Read(ref _fullParses);

  /// <summary>
  /// With no TimeProvider given, the system clock is used.
  /// </summary>
  private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

  /// <summary>Fetch the winning public menu, or an empty menu when nothing is published.</summary>
  public async Task<CdnMenu> FetchMenuAsync(string domainPrefix, string locale, CancellationToken ct = default)
    => await FetchMenuOrNullAsync(domainPrefix, locale, ct).ConfigureAwait(false) ?? new CdnMenu();

  /// <summary>The winning menu, or <c>null</c> when no candidate could be fetched and decoded.</summary>
  public async Task<CdnMenu?> FetchMenuOrNullAsync(string domainPrefix, string locale, CancellationToken ct = default)
  {
    var winnerKey = MenuLoadPlan.WinnerKey(domainPrefix, locale);
    var candidates = MenuLoadPlan.Candidates(_sessions.Brand.CdnBase, domainPrefix, locale, HallRepository.BrandMenuLang(_sessions.Brand));
    // The in-memory record is checked first. LoadWinner also fills the in-memory map, so the local
    // cache is read once per key.
    var winner = _winners.TryGetValue(winnerKey, out var remembered) ? remembered.Url : LoadWinner(winnerKey)?.Url;
    var first = MenuLoadPlan.Ordered(candidates, winner);

    foreach (var url in first)
    {
      string raw;
      // Only cancellation of the caller's token ends the loop. Any other failure, including a
      // cancellation from elsewhere, moves on to the next candidate.
      try { raw = await _s3.GetPublicAsync(url, ct).ConfigureAwait(false); }
      catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
      {
        continue;
      }
      // A document that does not decode is skipped, and it is never recorded as the winner.
      if (Decode(url, raw) is not { } menu) continue;

      var record = new MenuWinnerRecord { Url = url, FetchedAtMs = Now() };
      _winners[winnerKey] = record;
      // If the winner cannot be persisted, the fetch still succeeds, and the in-memory record
      // still stands.
      try { _cache?.Put(winnerKey, GarvoraJson.Serialize(record)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
      return menu;
    }
    return null;
  }

  /// <summary>SYNCHRONOUS, no network: the menu the recorded winner points to if it is already cached locally, else the first cached candidate, else <c>null</c>.</summary>
  public CachedMenu? PeekMenu(string domainPrefix, string locale)
  {
    var key = MenuLoadPlan.WinnerKey(domainPrefix, locale);
    var winner = _winners.TryGetValue(key, out var remembered) ? remembered : LoadWinner(key);

    if (winner is { } record)
      if (DecodeCached(record.Url) is { } decoded) return new CachedMenu(decoded, record.FetchedAtMs);

    // The winner's URL was already tried above. A fallback hit carries no fetch time because it is
    // not the recorded winner.
    foreach (var url in MenuLoadPlan.Candidates(_sessions.Brand.CdnBase, domainPrefix, locale, HallRepository.BrandMenuLang(_sessions.Brand)))
      if (url != winner?.Url && DecodeCached(url) is { } menu) return new CachedMenu(menu, null);

    return null;
  }

  /// <summary>The locally cached menu if there is one, else the fetched one.</summary>
  public async Task<CdnMenu> FetchMenuCacheFirstAsync(string domainPrefix, string locale, CancellationToken ct = default)
  {
    var menu = PeekMenu(domainPrefix, locale)?.Menu;
    // When nothing is cached this goes to the network, and it returns an empty menu if nothing is
    // published.
    if (menu is null) menu = await FetchMenuAsync(domainPrefix, locale, ct).ConfigureAwait(false);
    return menu;
  }

  /// <summary>Decode the locally cached copy of a menu document, or <c>null</c> when it cannot be read.</summary>
  CdnMenu? DecodeCached(string url)
  {
    string raw;
    try { raw = _s3.PeekPublic(url); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return null; }
    return Decode(url, raw);
  }

  /// <summary>Decode ONCE and remember it against the exact text.</summary>
  CdnMenu? Decode(string url, string? raw)
  {
    if (raw is null) return null;
    // Decoding runs inside the lock, so concurrent callers decode one at a time.
    lock (_parseGate)
    {
      for (var node = _parsed.First; node is not null; node = node.Next)
        if (node.Value.Url == url)
        {
          // A hit needs the same URL and the same text. Reference equality is the cheap check
          // before the ordinal compare. A hit moves the entry to the front, so eviction drops the
          // least recently used entry.
          if (ReferenceEquals(node.Value.Raw, raw) || string.Equals(node.Value.Raw, raw, StringComparison.Ordinal))
          { _parsed.Remove(node); _parsed.AddFirst(node); return node.Value.Menu; }
          // Changed text for a known URL drops the old entry, so each URL has at most one entry.
          _parsed.Remove(node);
          break;
        }
      // This counts failed decodes too. A null result is also cached, so the same unreadable text
      // is not parsed again.
      Interlocked.Increment(ref _fullParses);
      var menu = GarvoraJson.TryDeserialize<CdnMenu>(raw, out var parsed) ? parsed : null;
      if (menu is not null && string.IsNullOrWhiteSpace(menu.Language))
      {
        // A document without a language gets the one its URL implies.
        menu.Language = CdnMenuLang.LangOfMenuUrl(url);
      }
      _parsed.AddFirst(new ParsedMenu(url, raw, menu));
      while (_parsed.Count > ParsedCapacity) _parsed.RemoveLast();
      return menu;
    }
  }

  /// <summary>Menu decode-cache line: URL, raw text, decoded menu.</summary>
  sealed record ParsedMenu(string Url, string Raw, CdnMenu? Menu);

  /// <summary>Winner from the local cache.</summary>
  MenuWinnerRecord? LoadWinner(string key)
  {
    string? raw;
    try { raw = _cache?.Peek(key); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    // A record with an empty URL counts as no record.
    if (!GarvoraJson.TryDeserialize<MenuWinnerRecord>(raw, out var record) || record is null || record.Url.Length == 0) return null;
    _winners[key] = record;
    return record;
  }
}
