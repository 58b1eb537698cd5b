namespace Garvora.Tsd.Pricing;

using System.Text.Json.Nodes;

using Garvora.Sync;

public sealed record PricingNote(PricingNoteKind Kind, string? Arg = null);

public sealed record PricingMessage(IReadOnlyList<PricingNote> Notes, bool Error)
{
    public PricingMessage(PricingNote note, bool error) : this([note], error) { }

    /// <summary>
    /// Records compare list members by reference, so equality is redefined to compare the notes one
    /// by one. Two messages with equal notes in separate lists are then equal.
    /// </summary>
    public bool Equals(PricingMessage? other) =>
        other is not null && Error == other.Error && Notes.SequenceEqual(other.Notes);

    /// <summary>
    /// Uses only the note count and the error flag, so messages that are equal under Equals always
    /// get the same hash code.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Notes.Count, Error);
}

/// <summary>
/// Logika trybów cen, niezależna od UI — kroki idą tą samą drogą
/// <see cref="TsdSessionClient"/> co inne ruchy TSD. Formularz dostaje
/// <see cref="PricingMessage"/> i na tej podstawie decyduje o nawigacji.
/// </summary>
public sealed class PricingFlow
{
    public TsdSessionClient Client { get; }
    public TsdSessionClient.Who Who { get; }
    public TsdOperationKind Kind { get; }
    public PricingStore Store { get; }
    public IPricingPrinter Printer { get; }
    private readonly Func<long>? _clock;

    private readonly Func<TsdLocalSession, Task<AwaitOutcome>> _post;
    private readonly Action? _kick;

    public PricingFlow(TsdSessionClient client, TsdSessionClient.Who who, TsdOperationKind kind,
                       PricingStore store, IPricingPrinter printer,
                       Func<TsdLocalSession, Task<AwaitOutcome>> post,
                       Action? kick = null, Func<long>? clock = null)
    {
        Client = client;
        Who = who;
        Kind = kind;
        Store = store;
        Printer = printer;
        _post = post;
        _kick = kick;
        // The clock can be injected so tests can fix the op ids and timestamps, which both come
        // from this value.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Otwiera sesję, jeśli jeszcze nie istnieje.</summary>
    public async Task<string> EnsureSessionAsync(string? id) =>
        id ?? await Client.OpenAsync(Who, Kind);

    /// <summary>
    /// Wycena jako linia sesji: nowa cena w hintach (priceMinor), brak ceny
    /// oznacza cofnięcie wyceny (ilość -1). Wpis trafia też do lokalnego
    /// magazynu wycen.
    /// </summary>
    public async Task<string> RepriceAsync(string? sessionId, string productId, string name, string unit,
                                           string? barcode, double? from, bool overridden, long? minor)
    {
        string id = await EnsureSessionAsync(sessionId);
        long now = _clock!();
        // The op id is generated from the same timestamp as MeasuredAt and the local entry.
        string lineOpId = Uuid7.Generate(now);
        JsonObject? hints = minor is { } m
            ? new JsonObject { ["priceMinor"] = m }
            : null;
        var line = new TsdCommands.LineDraft(
            LineOpId: lineOpId,
            ProductId: productId,
            UnknownCode: null,
            QtyDelta: minor is not null ? 1.0 : -1.0,
            AtIso: Envelope.IsoUtc(now),
            BySub: Who.Sub,
            StationId: Who.StationId,
            Unit: unit,
            Codes: null,
            Extra: hints);
        // The name is passed in a separate map keyed by the line's op id, not inside the line
        // draft.
        await Client.AddLinesAsync(Who, id, new[] { line }, new Dictionary<string, string> { [lineOpId] = name });
        // The local entry shares the line's op id, so it can be matched with the line states from
        // Rejected and Pending.
        Store.AddRepricing(id, new RepricingEntry(lineOpId, productId, name, unit, barcode, from, minor, overridden, now));
        return id;
    }

    public Task<string> SetPriceAsync(string? sessionId, TsdProduct product, long minor) =>
        RepriceAsync(sessionId, product.Id, product.Name, product.Unit,
            product.Barcodes.FirstOrDefault(), product.Price, PriceSources.Of(product) == PriceSource.Override, minor);

    public Task<string> RemoveAsync(string? sessionId, RepricedItem i) =>
        RepriceAsync(sessionId, i.ProductId, i.Name, i.Unit, i.Barcode, i.FromPrice, i.Overridden, null);

    /// <summary>Audit: jedna linia porównawcza na towar zeskanowany w sesji.</summary>
    public async Task<(string Id, AuditEntry Entry)> CheckAsync(string? sessionId, TsdProduct product, long shelfMinor)
    {
        string id = await EnsureSessionAsync(sessionId);
        long now = _clock!();
        string lineOpId = Uuid7.Generate(now);
        var line = new TsdCommands.LineDraft(
            LineOpId: lineOpId,
            ProductId: product.Id,
            UnknownCode: null,
            QtyDelta: 1.0,
            AtIso: Envelope.IsoUtc(now),
            BySub: Who.Sub,
            StationId: Who.StationId,
            Unit: product.Unit,
            Codes: null,
            Extra: new JsonObject { ["shelfPriceMinor"] = shelfMinor });
        await Client.AddLinesAsync(Who, id, new[] { line }, new Dictionary<string, string> { [lineOpId] = product.Name });
        // Wpis (cena na półce) trafia do lokalnego magazynu audytu.
        var entry = new AuditEntry(lineOpId, product.Id, product.Name, product.Unit,
            product.Barcodes.FirstOrDefault(), product.Price, shelfMinor, now);
        Store.AddAudit(id, entry);
        return (id, entry);
    }

    /// <summary>
    /// Submit (tylko gdy sesja jest jeszcze szkicem) + kick; post tylko online —
    /// offline zwraca Pending, a outbox dośle później.
    /// </summary>
    private async Task<AwaitOutcome?> SubmitAndPostAsync(string sessionId, bool online)
    {
        TsdLocalSession? session = Client.Session(Who, sessionId);
        // A null return tells the caller that no session exists and no message should be shown.
        if (session is null) return null;
        // Submit runs only for a draft, so calling this again on an already submitted session goes
        // straight to the kick and the post.
        if (session.StatusValue == TsdSessionStatus.Open)
            await Client.SubmitAsync(Who, sessionId);
        // The kick runs both online and offline, before any post is attempted.
        _kick?.Invoke();
        TsdLocalSession? posted = online ? Client.Session(Who, sessionId) : null;
        // Offline, or if the session cannot be read back after submit, the result is Pending,
        // which Failure reports as saved offline rather than as an error. The `with` expression
        // posts a copy with Rev set to 0 and leaves the stored session object as it is.
        return posted is not null ? await _post(posted with { Rev = 0 }) : new AwaitOutcome.Pending("", null);
    }

    private static PricingMessage Failure(AwaitOutcome o) => o switch
    {
        AwaitOutcome.Pending => new PricingMessage(new PricingNote(PricingNoteKind.SavedOffline), false),
        AwaitOutcome.Rejected r => new PricingMessage(new PricingNote(PricingNoteKind.PostFailed, r.Code), true),
        AwaitOutcome.Quarantined q => new PricingMessage(new PricingNote(PricingNoteKind.PostFailed, q.Reason ?? "?"), true),
        AwaitOutcome.WriteFailed f => new PricingMessage(new PricingNote(PricingNoteKind.PostFailed, f.Message), true),
        AwaitOutcome.Invalid i => new PricingMessage(new PricingNote(PricingNoteKind.PostFailed, i.Message), true),
        _ => new PricingMessage(new PricingNote(PricingNoteKind.PostFailed, "uncertain"), true),
    };

    /// <summary>Zastosuj: wyceny jako linie sesji, submit+post; opcjonalnie
    /// od razu etykiety zmienionych towarów (bez cen nadpisanych).</summary>
    public async Task<PricingMessage?> ApplyAsync(string? sessionId, bool online,
                                                  IReadOnlyList<RepricedItem> items, bool printOnApply,
                                                  string? currency, TsdSettings? settings)
    {
        AwaitOutcome? outcome = await SubmitAndPostAsync(sessionId!, online);
        if (outcome is null) return null;
        switch (outcome)
        {
            case AwaitOutcome.Applied:
                var notes = new List<PricingNote> { new(PricingNoteKind.Applied, items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
                if (printOnApply)
                {
                    // Znacznik czasu etykiet brany po zakończonym poście.
                    long now = _clock!();
                    var labels = items
                        .Where(i => !i.Overridden)
                        .Select(i => new LaterLabel(i.ProductId, i.Name, i.Unit, i.Barcode, i.ToMinor, now))
                        .ToList();
                    PricingNote? printNote = await PrintOrDeferAsync(labels, currency, settings);
                    if (printNote is not null) notes.Add(printNote);
                }
                return new PricingMessage(notes, false);
            // A forbidden rejection gets its own no-right message. Every other rejection code
            // falls through to Failure as a post failure.
            case AwaitOutcome.Rejected r when r.Code == "forbidden":
                return new PricingMessage(new PricingNote(PricingNoteKind.NoRight), true);
            default:
                return Failure(outcome);
        }
    }

    /// <summary>Zakończ audyt: submit+post; komunikat z liczbą rozbieżności.</summary>
    public async Task<PricingMessage?> FinishAsync(string? sessionId, bool online, int mismatches)
    {
        AwaitOutcome? outcome = await SubmitAndPostAsync(sessionId!, online);
        if (outcome is null) return null;
        return outcome is AwaitOutcome.Applied
            ? new PricingMessage(new PricingNote(PricingNoteKind.AuditFinished, mismatches.ToString(System.Globalization.CultureInfo.InvariantCulture)), false)
            : Failure(outcome);
    }

    /// <summary>
    /// Drukuje, jeżeli drukarka jest gotowa; inaczej — oraz zawsze przy
    /// <paramref name="defer"/> — zapisuje do trwałego wykazu etykiet na później.
    /// Zwraca adnotację wyniku (albo null przy pustej liście lub odroczeniu).
    /// </summary>
    public async Task<PricingNote?> PrintOrDeferAsync(IReadOnlyList<LaterLabel> labels,
                                                      string? currency, TsdSettings? settings,
                                                      bool defer = false)
    {
        // An empty list returns before the store is touched, so nothing is queued either.
        if (labels.Count == 0) return null;
        if (!defer && Printer.Ready(settings))
        {
            int sent = await Printer.PrintAsync(labels, currency, settings);
            // If the printer is ready but sends 0 labels, the whole list is queued for later just
            // as if the printer were not ready.
            if (sent > 0)
            {
                // After a successful print, every product in the list is dropped from the later
                // queue, even if fewer labels were sent than requested.
                Store.RemoveLater(Who.WarehouseId, labels.Select(l => l.ProductId));
                return new PricingNote(PricingNoteKind.LabelsSent, sent.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        Store.AddLater(Who.WarehouseId, labels);
        // With defer set, the labels are only queued and no note is returned.
        return defer ? null : new PricingNote(PricingNoteKind.LabelsLater, labels.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    // ------------------------------------------------------------------
    // Projekcje stanu linii — czyste funkcje.
    // ------------------------------------------------------------------

    /// <summary>clientOpId → kod powodu, dla linii odrzuconych przez serwer.</summary>
    public static IReadOnlyDictionary<string, string> Rejected(IEnumerable<TsdLocalLine> lines) =>
        lines.Where(l => l.State == "rejected")
             .ToDictionary(l => l.LineOpId, l => l.Code ?? "?");

    /// <summary>
    /// Ordinal comparison, because op ids are compared exactly.
    /// </summary>
    public static IReadOnlySet<string> Pending(IEnumerable<TsdLocalLine> lines) =>
        lines.Where(l => l.State == "pending").Select(l => l.LineOpId).ToHashSet(StringComparer.Ordinal);

    /// <summary>Etykiety "na później" z wpisów audytu ze złą ceną — tylko te
    /// z ceną systemową, którą da się wydrukować.
    /// <paramref name="now"/> = ich znacznik czasu w wykazie (patrz
    /// <see cref="PricingStore.AddLater"/>).</summary>
    public static IReadOnlyList<LaterLabel> CorrectLabels(IEnumerable<AuditEntry> wrong, long now) =>
        wrong.Where(e => e.SystemPrice is not null)
             .Select(e => new LaterLabel(e.ProductId, e.Name, e.Unit, e.Barcode, PriceMath.ToMinor(e.SystemPrice!.Value), now))
             .ToList();
}

/// <summary>Parsowanie/format kwoty minor (grosze) z pola tekstowego — tylko
/// liczby nieujemne, kropka albo przecinek (spacje-separatory tolerowane).</summary>
public static partial class PriceMath
{
    /// <summary>Górna granica wprowadzanej ceny w groszach (1 mld).</summary>
    public const long MaxMinor = 100_000_000_000L;

    /// <summary>
    /// Accepts digits with an optional dot and up to two decimals ("3", "3.", "3.9", "3.90") or a
    /// leading dot (".5"). A minus sign, a third decimal and exponents are rejected.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:[0-9]+(?:\.[0-9]{0,2})?|\.[0-9]{1,2})\z")]
    private static partial System.Text.RegularExpressions.Regex PriceRe();

    /// <summary>null gdy puste/nieprawidłowe/ujemne/absurdalnie duże.</summary>
    public static long? ParseMinor(string text)
    {
        // Spaces, no-break spaces and narrow no-break spaces are stripped, so "1 234,50" becomes
        // "1234.50". The comma is then turned into a dot.
        string trimmed = text.Trim().Replace(" ", "", StringComparison.Ordinal)  // zwykła i NBSP
                             .Replace('\u00A0'.ToString(), "", StringComparison.Ordinal)
                             .Replace('\u202F'.ToString(), "", StringComparison.Ordinal)
                             .Replace(',', '.');
        if (trimmed.Length == 0 || !PriceRe().IsMatch(trimmed)) return null;
        if (!decimal.TryParse(trimmed, System.Globalization.NumberStyles.AllowDecimalPoint,
                              System.Globalization.CultureInfo.InvariantCulture, out decimal value)
            || value < 0 || value > MaxMinor / 100m) return null;
        // For example, "3.9" gives 390 and ".5" gives 50. The regex caps decimals at two, so
        // rounding does not change the result here.
        long minor = (long)Math.Round(value * 100, 0, MidpointRounding.AwayFromZero);
        // Values above MaxMinor return null instead of being clamped.
        return minor > MaxMinor ? null : minor;
    }

    /// <summary>Cena -> grosze, połówki zaokrąglane od zera.</summary>
    public static long ToMinor(double price) => (long)Math.Round(price * 100, MidpointRounding.AwayFromZero);

    public static double FromMinor(long minor) => minor / 100.0;

    /// <summary>
    /// Treats two prices less than half a grosz apart as equal. A null on either side means they
    /// are not the same.
    /// </summary>
    public static bool Same(double? a, double? b) => a is not null && b is not null && Math.Abs(a.Value - b.Value) < 0.005;

    /// <summary>"39" / "3.90" — do pola ceny w UI (round-trip z <see cref="ParseMinor"/>).</summary>
    public static string EditText(long minor) => minor % 100 == 0
        ? (minor / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minor / 100}.{minor % 100:00}");
}

/// <summary>Źródło ceny z payloadu produktu TSD (katalog / override / own / legacy);
/// brak klucza lub nieznana wartość = null.</summary>
public static class PriceSources
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling maps to null.
    /// </summary>
    public static PriceSource? Of(TsdProduct p) =>
        TsdJson.Str(TsdJson.ParseObject(p.Json), "priceSource") switch
        {
            "catalog" => PriceSource.Catalog,
            "override" => PriceSource.Override,
            "own" => PriceSource.Own,
            "legacy" => PriceSource.Legacy,
            _ => null,
        };
}
