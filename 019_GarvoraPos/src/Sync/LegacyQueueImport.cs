/*
 * Moves legacy pending orders and unreadable .broken files into the command journal. RunAsync
 * loads every pending order from the store and passes each through ImportOneAsync, which writes
 * zero or one journal command. It deletes the order from the store only after that write returns,
 * and tallies the outcome into a Report. ImportBrokenFilesAsync writes each .broken file as an
 * order.create command with a quarantine reason, then renames the file. Operation ids come only
 * from a key and a timestamp, so importing the same record again gives the same id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Offline;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// Jednorazový import legacy pendingQueue a .broken súborov do CommandJournal.
/// </summary>
public static class LegacyQueueImport
{
    public static async Task<Report> RunAsync(IPendingOrderStore store, CommandJournal journal)
    {
        int imported = 0, quarantined = 0, dropped = 0, failed = 0;
        IReadOnlyList<PendingOrder> orders;
        // If the store cannot be listed, nothing is imported and the report shows one failure.
        try { orders = await store.AllAsync().ConfigureAwait(false); }
        catch (Exception) { return new Report(0, 0, 0, 1); }

        foreach (PendingOrder o in orders)
        {
            try
            {
                // An exception from the import or from the delete leaves this order counted as
                // failed. If the import threw, the order stays in the store for a later run.
                One one = await ImportOneAsync(o, journal).ConfigureAwait(false);
                // Quarantine takes precedence over the command count. An already delivered order
                // with no payment writes nothing and is counted as dropped, yet it is still
                // deleted.
                if (one.Quarantined) { quarantined++; }
                else if (one.Commands == 0) { dropped++; }
                else { imported++; }
                await store.DeleteAsync(o.OrderId).ConfigureAwait(false);
            }
            catch (Exception) { failed++; }
        }
        return new Report(imported, quarantined, dropped, failed);
    }

    /// <summary>.broken súbory → order.create in_quarantine.
    /// Po importe sa premenujú na .in-journal (súbor zostáva ako backup).</summary>
    public static async Task<int> ImportBrokenFilesAsync(string dir, CommandJournal journal)
    {
        if (!Directory.Exists(dir)) { return 0; }
        List<string> files = Directory.EnumerateFiles(dir)
            .Where(f => f.EndsWith(".broken", StringComparison.Ordinal))
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        int moved = 0;
        foreach (string f in files)
        {
            string name = Path.GetFileName(f);
            string payload;
            try { payload = File.ReadAllText(f, Encoding.UTF8); }
            catch (IOException) { payload = ""; }
            long created = new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeMilliseconds();
            // A non-positive write time falls back to the current time.
            long at = created > 0 ? created : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int dot = name.IndexOf('.');
            // The id is the name before the first dot: "A12.broken" gives "A12". A name such as
            // ".broken" gives an empty id, which becomes "UNKNOWN".
            string id = dot < 0 ? name : name[..dot];
            if (id.Length == 0) { id = "UNKNOWN"; }
            await journal.ImportLegacyAsync(new CommandRequest
            {
                Type = "order.create",
                Route = SignalRoutes.OrderRoute("create", "UNKNOWN", id),
                Entity = SignalRoutes.OrderEntity(id), Financial = true,
                Scope = ScopeOf(null, id), PayloadJson = payload,
                OperationId = OperationId("broken-file:" + name, at),
            }, null, at, reason: "legacy file unreadable: " + name).ConfigureAwait(false);
            // The rename happens only after the journal write succeeds, so a failed write leaves
            // the .broken file in place for the next run. Overwrite replaces an earlier
            // .in-journal copy.
            File.Move(f, f + ".in-journal", overwrite: true);
            moved++;
        }
        return moved;
    }

    private static async Task<One> ImportOneAsync(PendingOrder o, CommandJournal journal)
    {
        CommandActor? actor = o.Actor?.ToCommandActor();
        string entity = SignalRoutes.OrderEntity(o.OrderId);
        Dictionary<string, string> scope = ScopeOf(o.LocationId, o.OrderId);
        string createOp = OperationId("create:" + o.OrderId, o.CreatedAtMs);
        string payOp = OperationId("payment:" + o.OrderId, o.CreatedAtMs);

        if (o.IsQuarantined)
        {
            // For quarantined orders a single command is written with the stored quarantine
            // reason. It is a payment if the create was already delivered, otherwise a create.
            bool pay = o.CreateDelivered;
            await journal.ImportLegacyAsync(new CommandRequest
            {
                Type = pay ? "order.payment.add" : "order.create",
                Route = SignalRoutes.OrderRoute(pay ? "update" : "create", o.DomainFolder, o.OrderId),
                Entity = entity, Financial = pay || o.PaymentJson != null, Scope = scope,
                PayloadJson = pay ? (o.PaymentJson ?? "") : (o.PayloadJson ?? ""),
                OperationId = pay ? payOp : createOp,
            }, actor, o.CreatedAtMs, o.Quarantine).ConfigureAwait(false);
            return new One(1, true);
        }

        int commands = 0;
        if (!o.CreateDelivered)
        {
            // When the create is still pending, any payment is folded into it as a fact rather
            // than written as a separate command.
            bool pay = o.PaymentJson != null;
            await ImportOrQuarantineAsync(journal, actor, o.CreatedAtMs, new CommandRequest
            {
                Type = "order.create",
                Route = SignalRoutes.OrderRoute("create", o.DomainFolder, o.OrderId),
                Entity = entity, Financial = pay, Scope = scope,
                PayloadJson = WithChainId(o.PayloadJson, o.OrderId),
                Fact = pay ? PaymentFact(o.PaymentJson) : null,
                OperationId = createOp,
            }).ConfigureAwait(false);
            commands++;
        }
        else if (o.PaymentJson != null)
        {
            // The payment's chain id is seeded with the order id plus "-pay", which keeps it apart
            // from the create's chain.
            await ImportOrQuarantineAsync(journal, actor, o.CreatedAtMs, new CommandRequest
            {
                Type = "order.payment.add",
                Route = SignalRoutes.OrderRoute("update", o.DomainFolder, o.OrderId),
                Entity = entity, Financial = true, Scope = scope,
                PayloadJson = WithChainId(o.PaymentJson, o.OrderId + "-pay"),
                Fact = PaymentFact(o.PaymentJson),
                OperationId = payOp,
            }).ConfigureAwait(false);
            commands++;
        }
        return new One(commands, false);
    }

    /// Хлам ("#5") → карантин, а не алерт на каждый файл.
    private static async Task ImportOrQuarantineAsync(
        CommandJournal journal, CommandActor? actor, long at, CommandRequest req)
    {
        try { await journal.ImportLegacyAsync(req, actor, at).ConfigureAwait(false); }
        catch (CommandInputException e)
        {
            // The same request is written again with a reason built from the exception message.
            // Other exception types propagate to RunAsync and count as failed.
            await journal.ImportLegacyAsync(req, actor, at, reason: "legacy payload unreadable: " + e.Message)
                .ConfigureAwait(false);
        }
    }

    private static Dictionary<string, string> ScopeOf(string? locationId, string orderId)
    {
        var scope = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(locationId)) { scope["locationId"] = locationId; }
        // The location is omitted when null or empty, as for broken files. The order id is always
        // upper-cased.
        scope["orderId"] = orderId.ToUpperInvariant();
        return scope;
    }

    private static JsonObject PaymentFact(string? paymentJson)
    {
        string? method = null;
        try
        {
            // A null payment becomes "", which fails to parse, so the fact has no method.
            if (JsonNode.Parse(paymentJson ?? "") is JsonObject p)
            {
                method = OfflineDrainPolicy.Content(p["paymentMethod"]);
            }
        }
        catch (JsonException) { method = null; }
        var fact = new JsonObject { ["offlinePayment"] = true };
        // cashMoved is true only when the method is exactly "cash".
        if (method != null) { fact["method"] = method; fact["cashMoved"] = method == "cash"; }
        return fact;
    }

    private static string WithChainId(string? payload, string seed)
    {
        JsonObject? p;
        try { p = JsonNode.Parse(payload!) as JsonObject; }
        catch (JsonException) { p = null; }
        // Payloads that don't parse, aren't objects, or already carry a chainId are returned
        // unchanged. Otherwise seed "ab1" yields chainId "legacy_AB1".
        if (p == null || p.ContainsKey("chainId")) { return payload!; }
        p["chainId"] = "legacy_" + seed.ToUpperInvariant();
        return JsonText.Write(p);
    }

    /// <summary>Vlastné UUIDv7 z 48-bit ms + deterministickej časti hashu:
    /// rovnaký záznam na ktoromkoľvek zariadení → rovnaké id → journal dedupe.</summary>
    public static string OperationId(string key, long atMs)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("p2j-legacy:" + key)).AsSpan(0, 16).ToArray();
        // Bytes 0–5 become the low 48 bits of atMs, big-endian. For example, 0x0123456789AB gives
        // bytes 01 23 45 67 89 AB.
        for (int i = 0; i < 6; i++) { bytes[i] = (byte)(atMs >>> ((5 - i) * 8)); }
        // This sets version nibble 7; the next line sets variant bits 10.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x70);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        string h = Convert.ToHexStringLower(bytes);
        // The hex is grouped 8-4-4-4-12.
        string id = $"{h[..8]}-{h.Substring(8, 4)}-{h.Substring(12, 4)}-{h.Substring(16, 4)}-{h[20..]}";
        if (!Uuid7.IsValid(id)) { throw new InvalidOperationException("not a UUIDv7: " + id); }
        return id;
    }

    public sealed record Report(int Imported = 0, int Quarantined = 0, int Dropped = 0, int Failed = 0);

    /// <summary>
    /// The count of commands written and whether the quarantine path was taken.
    /// </summary>
    private sealed record One(int Commands, bool Quarantined);
}
