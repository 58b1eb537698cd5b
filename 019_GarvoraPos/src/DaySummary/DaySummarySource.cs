namespace Garvora.Pos.DaySummary;

using Sync = Garvora.Sync;

/// <summary>
/// Feeds the Day Summary view with the location's receipts over a window —
/// <c>GET /receipts/range</c> is a DWH read, so online the freshest copy wins
/// and an offline outage degrades to the last persisted copy (the same
/// read-first-then-overlay shape as the Product Catalog).
/// </summary>
public sealed class DaySummarySource(
    Func<string, CancellationToken, Task<IReadOnlyList<Money.Receipt>>> fresh,
    Func<string, CancellationToken, Task<IReadOnlyList<Money.Receipt>>> cached,
    Func<bool> online,
    Func<Exception, bool> isOffline,
    TimeProvider? time = null,
    Func<string, CancellationToken, Task<IReadOnlyList<Money.Receipt>>>? pending = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public async Task<DaySummaryLoad> LoadAsync(string locationId, CancellationToken ct = default)
    {
        DaySummaryLoad load = await LoadRegistryAsync(locationId, ct).ConfigureAwait(false);
        // The overlay runs only on a successful registry load, so a failed load is returned
        // without any provisional rows.
        if (!load.Failed && load.Receipts is not null && pending is not null)
        {
            try
            {
                // Journal-sourced "provisional" receipts: a journaled-unsent
                // cash sale appears locally ahead of the registry row. A throw
                // never sinks the registry view.
                IReadOnlyList<Money.Receipt> provisional =
                    await pending(locationId, ct).ConfigureAwait(false);
                // With no provisional rows, the registry load is returned as it is.
                return provisional.Count == 0 ? load : load with
                {
                    Receipts = DaySummaryPending.Merge(load.Receipts, provisional),
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The overlay is optional; the registry view stands.
            }
        }
        return load;
    }

    private async Task<DaySummaryLoad> LoadRegistryAsync(string locationId, CancellationToken ct)
    {
        // No location selected: a failed load.
        if (string.IsNullOrWhiteSpace(locationId))
        {
            // A blank or whitespace location returns an error before any delegate is called.
            return DaySummaryLoad.Error(_time.GetUtcNow());
        }
        // When online() reports offline, the fresh read is skipped entirely and only the persisted
        // copy is read.
        if (online())
        {
            try
            {
                IReadOnlyList<Money.Receipt> receipts =
                    await fresh(locationId, ct).ConfigureAwait(false);
                return new DaySummaryLoad(receipts, Stale: false, _time.GetUtcNow(), Failed: false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Only an exception classified as offline falls back to the cache. Any other
                // failure becomes an error rather than showing the saved copy.
                if (!isOffline(ex))
                {
                    return DaySummaryLoad.Error(_time.GetUtcNow());
                }
                // Went offline mid-flight: fall through to the persisted copy.
            }
        }

        try
        {
            IReadOnlyList<Money.Receipt>? receipts = await cached(locationId, ct).ConfigureAwait(false);
            // A null from the cache means there is no persisted copy, which is reported as an
            // error and not as an empty list.
            return receipts is null
                ? DaySummaryLoad.Error(_time.GetUtcNow())
                : new DaySummaryLoad(receipts, Stale: true, _time.GetUtcNow(), Failed: false);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            return DaySummaryLoad.Error(_time.GetUtcNow());
        }
    }
}

/// <summary>
/// Decodes the outbox's unsent <c>record</c> commands back into receipts, so a
/// journaled sale appears locally before the shop PC syncs. The receipt id is
/// the command's <c>opId</c>, so the provisional row dedupes against the
/// registry copy once that arrives.
/// </summary>
public static class DaySummaryPending
{
    private static readonly string RecordRoute =
        Sync.RpcCommands.RouteOf("receipts", "record");

    public static IReadOnlyList<Money.Receipt> FromJournal(
        IEnumerable<Sync.CommandRecord> records, string locationId)
    {
        List<Money.Receipt> list = [];
        foreach (Sync.CommandRecord r in records)
        {
            // Only a live (not applied, not quarantined) record of the
            // receipt route.
            if (r.Route != RecordRoute ||
                r.State is Sync.CommandState.Applied ||
                r.IsQuarantined)
            {
                continue;
            }
            // A record is skipped if its payload is not an object, its locationId differs (ordinal
            // comparison), or it has no opId.
            if (Sync.JsonText.ParseObject(r.PayloadJson) is not { } payload ||
                Money.MoneyApi.Str(payload, "locationId") != locationId ||
                Money.MoneyApi.Str(payload, "opId") is not { } opId)
            {
                continue; // NOT_OURS: another location's or an unreadable record
            }
            // CreatedAtMs is read as Unix milliseconds, so both stamps below are UTC. The date is
            // the UTC day, not the shop's local day.
            DateTime submitted = DateTimeOffset
                .FromUnixTimeMilliseconds(r.CreatedAtMs).UtcDateTime;
            System.Text.Json.Nodes.JsonObject synth =
                (System.Text.Json.Nodes.JsonObject)payload.DeepClone();
            synth.Remove("action");
            synth.Remove("opId");
            // The opId becomes the id, which lets Merge match this row against the registry copy.
            synth["id"] = opId;
            // The command body carries no capture time; display the journal
            // submission.
            synth["issuedAt"] = submitted.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
            synth["date"] = submitted.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            // The body carries no cashier.
            synth["cashier"] = new System.Text.Json.Nodes.JsonObject { ["sub"] = "" };
            // Provisional receipts cannot be voided (the server re-verifies a
            // void's receipt; it does not exist yet).
            synth["pending"] = true;
            // Line `idx` defaults are absent on sold lines (idx is optional);
            // stamp the array index so void references stay well-formed.
            if (synth["items"] is System.Text.Json.Nodes.JsonArray items)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] is System.Text.Json.Nodes.JsonObject line)
                    {
                        // Every object line is stamped with its array position, replacing any
                        // existing idx. For example, the third line gets idx 2. Non-object entries
                        // keep their position but get no idx.
                        line["idx"] = i;
                    }
                }
            }
            try
            {
                // A null decode is dropped. Only JsonException is caught here.
                Money.Receipt? receipt = Money.MoneyApi.Decode<Money.Receipt>(synth);
                if (receipt is not null)
                {
                    list.Add(receipt);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // An unreadable payload joins no list.
            }
        }
        return list;
    }

    /// <summary>
    /// Registry rows first (authoritative), then provisional ones whose id
    /// the registry does not carry — the shop may already have accepted the
    /// command before this diff ran.
    /// </summary>
    public static IReadOnlyList<Money.Receipt> Merge(
        IReadOnlyList<Money.Receipt> registry, IReadOnlyList<Money.Receipt> provisional)
    {
        if (provisional.Count == 0)
        {
            return registry;
        }
        // Ids are matched with ordinal comparison. Adding provisional ids to the set also drops
        // duplicate provisional rows, keeping the first one.
        HashSet<string> taken = new(registry.Select(r => r.Id), StringComparer.Ordinal);
        List<Money.Receipt> list = [.. registry];
        foreach (Money.Receipt p in provisional)
        {
            if (taken.Add(p.Id))
            {
                list.Add(p);
            }
        }
        return list;
    }
}
