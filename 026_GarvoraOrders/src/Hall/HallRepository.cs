/*
 * Reads an owner's hall data and the public menu, and writes admin reservation changes as signals.
 * Each data read resolves the current owner from the session, then loads one JSON key under that
 * owner in the brand's data bucket through a shared helper that turns a missing key into an empty
 * default. Reservation creates and updates all funnel into one writer. That writer hands a signal
 * command to the optional sink, or uploads the signal file itself to the orders bucket when no
 * sink is set. Menu fetches walk an ordered list of CDN URLs per language and remember in memory
 * which URL last decoded, so later fetches try it first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Orders.Signals;

namespace Garvora.Orders.Hall;

// Hall reads and admin reservation writes.
//   Per-owner data bucket: codes.json, table-waiters.json, floorplan.json,
//     reservations.json (keyed by location).
//   Menus: public CDN candidates per language.
//   Reservation mutations → reservation.update/create signals onto the
//     orders bucket with source "admin".
public sealed class HallRepository(
    IS3Storing storage, ISessionProviding sessions,
    ISignalCommandSink? sink = null,
    TimeProvider? time = null)
{
    private readonly IS3Storing storage = storage;
    private readonly ISessionProviding sessions = sessions;
    private readonly TimeProvider? time = time;

    // When null, signal files are uploaded directly to the orders bucket.
    public ISignalCommandSink? Sink { get; set; } = sink;

    /// Last menu URL that decoded, per winner key (in-process only).
    private readonly ConcurrentDictionary<string, string> _menuWinners =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The owner is resolved on every call rather than cached, so each storage key follows
    /// whichever owner the session reports at that moment.
    /// </summary>
    private async Task<string> OwnerAsync(CancellationToken ct)
        => await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);

    /// Shared canon-key read: fetch raw → shape. A missing key → `empty`;
    /// other failures and cancellation propagate.
    private async Task<T> ReadCanonAsync<T>(
        string key, T empty, Func<string, T> parse, CancellationToken ct)
    {
        // Exceptions thrown by parse pass through the same filter as download errors, so they too
        // are swallowed only when classified as NotFound.
        try
        {
            var raw = await storage.DownloadTextAsync(
                sessions.Brand.DataBucket, key, ct).ConfigureAwait(false);
            return parse(raw);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
        {
            return empty;
        }
    }

    /// Filtered to `locationId` when given.
    public async Task<IReadOnlyList<TableCode>> FetchTableCodesAsync(
        string? locationId = null, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        // A missing codes.json yields an empty array without calling the parser. A document that
        // is literally JSON null becomes an empty dictionary, so ParseTableCodes is always handed
        // a non-null map along with the optional location filter.
        return await ReadCanonAsync<IReadOnlyList<TableCode>>(
            $"users/{owner}/codes.json",
            Array.Empty<TableCode>(),
            raw => TablesLogic.ParseTableCodes(
                GarvoraJson.Deserialize<Dictionary<string, CodeEntry>>(raw)
                ?? new Dictionary<string, CodeEntry>(), locationId), ct)
            .ConfigureAwait(false);
    }

    public async Task<TableWaitersFile> FetchTableWaitersAsync(CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        // Both a missing file and a null document yield a fresh empty TableWaitersFile, so callers
        // never get null from this method.
        return await ReadCanonAsync(
            $"users/{owner}/table-waiters.json", new TableWaitersFile(),
            raw => GarvoraJson.Deserialize<TableWaitersFile>(raw)
                ?? new TableWaitersFile(), ct).ConfigureAwait(false);
    }

    /// A missing file → null.
    public async Task<FloorPlanFile?> FetchFloorPlanAsync(CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        // Here the empty value is null, and a document that deserializes to null gives the same
        // result, so callers cannot tell a missing plan from a null one.
        return await ReadCanonAsync(
            $"users/{owner}/floorplan.json", (FloorPlanFile?)null,
            raw => GarvoraJson.Deserialize<FloorPlanFile>(raw), ct)
            .ConfigureAwait(false);
    }

    /// reservations.json::⁠the full-rewrite blob, filtered to `locationId`.
    public async Task<IReadOnlyList<Reservation>> FetchReservationsAsync(
        string locationId, CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct).ConfigureAwait(false);
        // A missing file, a null document or no entry for locationId all give an empty list.
        // Otherwise the values of that location's map are returned and their keys are dropped.
        return await ReadCanonAsync<IReadOnlyList<Reservation>>(
            $"users/{owner}/reservations.json", Array.Empty<Reservation>(),
            raw => GarvoraJson.Deserialize<ReservationsFile>(raw)
                       ?.Locations.GetValueOrDefault(locationId)?.Values.ToList()
                   ?? new List<Reservation>(), ct)
            .ConfigureAwait(false);
    }

    /// Partial update on one reservation (status, table, assigned menu…),
    /// written as an admin-source `reservation.update` signal.
    public Task<SignalResult> UpdateReservationAsync(
        string domain, string rsvId, JsonObject patch,
        string? locationId = null, CancellationToken ct = default)
    {
        // Cloning leaves the caller's patch untouched, and the assignment overwrites any source
        // the caller put in it, so every update is stamped admin.
        var input = (JsonObject)patch.DeepClone();
        input["source"] = JsonValue.Create("admin");
        return WriteReservationSignalAsync(domain, rsvId, "update", input,
            locationId, ct);
    }

    /// Status-only update.
    public Task<SignalResult> UpdateReservationStatusAsync(
        string domain, string rsvId, string status,
        string? locationId = null, CancellationToken ct = default)
        => UpdateReservationAsync(domain, rsvId,
            new JsonObject { ["status"] = status },
            locationId, ct);

    /// Only non-null keys are written.
    public Task<SignalResult> AssignReservationTableAsync(
        string domain, string rsvId, string? tableId, string? hallId,
        string? codeId, string? tableLabel,
        string? locationId = null, CancellationToken ct = default)
    {
        var patch = new JsonObject();
        if (tableId != null)  patch["tableId"]  = tableId;
        if (hallId != null)   patch["hallId"]   = hallId;
        if (codeId != null)   patch["codeId"]   = codeId;
        if (tableLabel != null) patch["tableLabel"] = tableLabel;
        // If all four arguments are null the patch is empty, yet an update signal carrying only
        // source admin is still written.
        return UpdateReservationAsync(domain, rsvId, patch, locationId, ct);
    }

    /// Builds an admin-source reservation and returns it beside the signal
    /// result.
    public async Task<(Reservation Reservation, SignalResult Signal)> CreateReservationAsync(
        string domain, string locationId, NewReservationInput input,
        CancellationToken ct = default)
    {
        // The id is generated before the signal is built, so the file name, the signal key and the
        // payload Id all carry the same value.
        var reservation = BuildAdminReservation(
            locationId, input, NewReservationId(), OrderPayloads.NowIso(time));
        // Round-tripping through the project serializer gives the payload the same JSON shape as
        // the serialized reservation.
        var payload = JsonNode.Parse(GarvoraJson.Serialize(reservation))!.AsObject();
        var signal = await WriteReservationSignalAsync(
            domain, reservation.Id, "create", payload, locationId, ct)
            .ConfigureAwait(false);
        return (reservation, signal);
    }

    /// Submits through the sink when set, otherwise uploads the signal file.
    private async Task<SignalResult> WriteReservationSignalAsync(
        string domain, string rsvId, string action, JsonObject payload,
        string? locationId, CancellationToken ct)
    {
        // Example: domain "cafe" and id "RV9KQ3HMX2TA" give "CAFE/RV9KQ3HMX2TA.rsv.json". Creates
        // and updates of one reservation share this name and differ only in action.
        var file = $"{domain.ToUpperInvariant()}/{rsvId}.rsv.json";
        var bucket = sessions.Brand.OrdersBucket;

        // The pattern copies the property into a local once, so a concurrent change to Sink cannot
        // swap the target between the check and the submit.
        if (Sink is { } sink)
        {
            // The event name is reservation.create or reservation.update, and the reservation:<id>
            // string is built from the id alone, so every signal for one reservation carries the
            // same string.
            var command = new SignalCommand(
                new SignalTarget.Signal(bucket, file, action),
                $"reservation.{action}", payload,
                $"reservation:{rsvId}", locationId);
            // The sink's result is returned as it is, and exceptions from the sink are not caught
            // in this method.
            return await sink.SubmitAsync(command, ct).ConfigureAwait(false);
        }

        // Direct upload to the orders bucket.
        var path = SignalFile.SignalPath(file, action, time);
        // The path is computed before the try so that a failed result can still report where the
        // upload was aimed.
        try
        {
            await storage.UploadTextAsync(
                bucket, path, SignalFile.JsonString(payload, time), ct)
                .ConfigureAwait(false);
            return new SignalResult(true, "success", path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when ct itself was
            // cancelled. One raised for any other reason is reported as a failed result with its
            // message, like any other error.
            return new SignalResult(false, "failed", path, ex.Message);
        }
    }

    // --- pure builders (tested standalone) ---

    /// Reservation builder::⁠source "admin", status seeded "confirmed".
    public static Reservation BuildAdminReservation(
        string locationId, NewReservationInput input, string id, string nowIso)
        => new()
        {
            Id = id,
            LocationId = locationId,
            TableId = input.TableId,
            HallId = input.HallId,
            CodeId = input.CodeId,
            TableLabel = input.TableLabel,
            ServiceItemId = input.ServiceItemId,
            ResourceId = input.ResourceId,
            Start = input.Start,
            DurationMinutes = input.DurationMinutes,
            PartySize = input.PartySize,
            Name = input.Name.Trim(),
            Phone = input.Phone,
            Comment = input.Comment,
            Status = "confirmed",
            Source = "admin",
            CreatedAt = nowIso,
            UpdatedAt = nowIso,
        };

    /// "RV" + 10 random uppercase alphanumerics, e.g. "RV9KQ3HMX2TA".
    public static string NewReservationId()
    {
        // Ten positions, each drawn uniformly from 36 symbols by the cryptographic generator,
        // allow 36^10 (about 3.7e15) distinct ids.
        var chars = new char[12];
        chars[0] = 'R';
        chars[1] = 'V';
        for (var i = 2; i < 12; i++)
            chars[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[RandomNumberGenerator.GetInt32(36)];
        return new string(chars);
    }

    // --- menu ---

    public static string LangOf(string locale)
        => locale.ToLowerInvariant().Split('-', '_')[0];

    /// menuJSON candidates in order: POS language → English → the brand
    /// language when given; duplicates removed.
    public static IReadOnlyList<string> MenuCandidates(
        string cdnBase, string domainPrefix, string locale, string? brandLang = null)
    {
        // LangOf keeps only the lowercased part before the first hyphen or underscore: "pt-BR"
        // gives "pt" and "en_US" gives "en".
        var posLang = LangOf(locale);
        var list = new List<string>
        {
            $"{cdnBase}/{domainPrefix}/menu_{posLang}.json",
            $"{cdnBase}/{domainPrefix}/{posLang}.json",
            $"{cdnBase}/{domainPrefix}/menu_en.json",
            $"{cdnBase}/{domainPrefix}/en.json",
        };
        if (!string.IsNullOrWhiteSpace(brandLang))
        {
            var circuitLang = LangOf(brandLang);
            list.Add($"{cdnBase}/{domainPrefix}/menu_{circuitLang}.json");
            list.Add($"{cdnBase}/{domainPrefix}/{circuitLang}.json");
        }
        // Example: locale "en-US" with no brand language builds four URLs, but the English pair
        // repeats the POS pair, leaving two. Locale "de" with brand language "ru" keeps all six.
        return list.Distinct().ToList();
    }

    /// "ru" for the RU (Yc) circuit, otherwise null.
    public static string? BrandMenuLang(BrandInfo brand)
        => brand.Circuit == BrandCircuit.Yc ? "ru" : null;

    /// Winner-first candidate order. `winner` leads when it is in the
    /// list; an unknown winner keeps the plan.
    public static IReadOnlyList<string> OrderedMenuCandidates(
        IReadOnlyList<string> candidates, string? winner)
    {
        // Contains uses ordinal comparison, so a winner differing only in case counts as unknown.
        // When the winner is unknown, the input list itself is returned unchanged.
        if (winner is null || !candidates.Contains(winner, StringComparer.Ordinal))
            return candidates;
        // Example: candidates [a, b, c] with winner b become [b, a, c], and the remaining
        // candidates keep their order.
        var ordered = new List<string> { winner };
        ordered.AddRange(candidates.Where(c => c != winner));
        return ordered;
    }

    /// <summary>
    /// Only the language part of locale enters the key, so "en-US" and "en-GB" share one remembered
    /// winner for a prefix.
    /// </summary>
    public static string MenuWinnerKey(string domainPrefix, string locale)
        => $"pos-menu-winner/{domainPrefix}/{LangOf(locale)}";

    private IReadOnlyList<string> MenuPlan(string domainPrefix, string locale)
    {
        // Winner keys are in-process only (cold launch = full canonical plan).
        var winner = _menuWinners.TryGetValue(
            MenuWinnerKey(domainPrefix, locale), out var w) ? w : null;
        // The remembered winner is only reordered into the freshly built plan, so a winner that
        // the current brand settings no longer produce is ignored.
        return OrderedMenuCandidates(
            MenuCandidates(sessions.Brand.CdnBase, domainPrefix, locale,
                BrandMenuLang(sessions.Brand)), winner);
    }

    /// First candidate whose JSON decodes wins; failures → try next.
    /// A miss across all returns null.
    public async Task<CdnMenu?> FetchMenuAsync(
        string domainPrefix, string locale, CancellationToken ct = default)
    {
        foreach (var candidate in MenuPlan(domainPrefix, locale))
        {
            try
            {
                var raw = await storage.GetPublicAsync(candidate, ct).ConfigureAwait(false);
                // A body that downloads but does not decode, or that decodes to null, falls
                // through to the next candidate without any exception.
                if (GarvoraJson.TryDeserialize<CdnMenu>(raw, out var menu) && menu is not null)
                {
                    // The winner is recorded only on success and overwritten by a later success. A
                    // winner that starts failing stays recorded until another candidate decodes.
                    _menuWinners[MenuWinnerKey(domainPrefix, locale)] = candidate;
                    return menu;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Non-200 / decode → try the next candidate.
            }
        }
        // Because non-cancellation errors are swallowed per candidate, callers get null rather
        // than an exception when nothing decodes.
        return null;
    }

    /// Read over already-cached candidates only.
    public CdnMenu? PeekMenu(string domainPrefix, string locale)
    {
        // Uses the same winner-first plan as FetchMenuAsync but never records a winner, and
        // exceptions from PeekPublic are not caught here.
        foreach (var candidate in MenuPlan(domainPrefix, locale))
        {
            var raw = storage.PeekPublic(candidate);
            if (raw is not null && GarvoraJson.TryDeserialize<CdnMenu>(raw, out var menu) && menu is not null)
                return menu;
        }
        return null;
    }
}
