using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Core.Signal;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// A signal command's route is its identity: the same (route, payload) pair is the same
/// order. One grammar for order signals, other signal writes and raw puts.
///
/// <para>Order routes take the form
/// <c>order-signal:&lt;action&gt;:&lt;FOLDER&gt;:&lt;ORDERID&gt;</c>; an order request also
/// carries its <see cref="PosOrderIntent"/>.</para>
/// </summary>
public static class SignalRoutes
{
    public const string OrderPrefix = "order-signal";
    public const string SignalPrefix = "s3-signal";
    public const string PutPrefix = "s3-put";

    public const string TypeCreate = "order.create";
    public const string TypeLines = "order.lines.update";
    public const string TypeStatus = "order.status.set";
    public const string TypePayment = "order.payment.add";
    public const string TypeRefund = "order.refund.add";
    public const string TypeUpdate = "order.update";

    /// <summary>
    /// <c>order-signal:&lt;action&gt;:&lt;FOLDER&gt;:&lt;ORDERID&gt;</c> — the single string
    /// owner for the route, consumed by <see cref="Request"/> so no caller can drift from
    /// the grammar.
    /// </summary>
    public static string OrderRoute(string action, string domainFolder, string orderId)
    {
        // Only the folder and the id are uppercased; the action is kept as given, and Parse
        // accepts only lowercase "create" or "update".
        return $"{OrderPrefix}:{action}:{domainFolder.ToUpperInvariant()}:{orderId.ToUpperInvariant()}";
    }

    /// <summary>The three wire shapes a route can take.</summary>
    public abstract record Route
    {
        /// <summary>
        /// The private constructor limits the hierarchy to the three nested records, so a switch
        /// over them covers every case.
        /// </summary>
        private Route()
        {
        }

        /// <summary>An order-domain signal; <c>&lt;action&gt;</c> is <c>create</c> or <c>update</c>.</summary>
        public sealed record Order(string Action, string DomainFolder, string OrderId) : Route;

        /// <summary>A non-order domain signal routed by its bucket.</summary>
        public sealed record Signal(string Bucket, string Key) : Route;

        /// <summary>A raw resource write routed by its bucket.</summary>
        public sealed record Put(string Bucket, string Key) : Route;
    }

    /// <summary>Classify a route, or <c>null</c> for anything malformed.</summary>
    public static Route? Parse(string route)
    {
        // Splitting into at most four parts leaves any extra colons inside the order id, so
        // "order-signal:update:SALES:A:B" gives "A:B" as parts[3], which the check below rejects.
        var parts = route.Split(':', 4);
        switch (parts[0])
        {
            case OrderPrefix:
                // The action must be exactly "create" or "update", and the folder and id must be
                // non-empty.
                if (parts.Length != 4 || parts[1] is not ("create" or "update")
                    || parts[2].Length == 0 || parts[3].Length == 0 || parts[3].Contains(':'))
                {
                    return null;
                }

                return new Route.Order(parts[1], parts[2], parts[3]);
            case SignalPrefix or PutPrefix:
                // The split above only identifies the prefix. The bucket runs to the first colon
                // after it and the key takes the rest, so "s3-put:b:x:y" gives bucket "b" and key
                // "x:y".
                var head = route[(parts[0].Length + 1)..]; // bucket:key; the key may hold ':'
                var cut = head.IndexOf(':');
                if (cut < 0)
                {
                    return null;
                }

                var bucket = head[..cut];
                var key = head[(cut + 1)..];
                if (bucket.Length == 0 || key.Length == 0)
                {
                    return null;
                }

                return parts[0] == SignalPrefix
                    ? new Route.Signal(bucket, key)
                    : new Route.Put(bucket, key);
            default:
                return null;
        }
    }

    /// <summary>
    /// The queue entity id for an order: <c>order:&lt;ID&gt;</c>, uppercased.
    /// </summary>
    public static string OrderEntity(string orderId) => "order:" + orderId.ToUpperInvariant();

    /// <summary>
    /// Classify an order signal from its payload: a create is financial when it carries a
    /// payment; a refund status is a refund; a payment marker is a payment; otherwise the
    /// payload's own fields decide.
    /// </summary>
    public static (string Type, bool Financial) ClassifyOrder(string action, JsonObject? payload)
    {
        // A null payload is treated as empty, so a non-create action becomes a plain update that
        // is not financial.
        var p = payload ?? [];
        if (action == "create")
        {
            // A create keeps the create type even when it carries a payment; only the financial
            // flag reflects the payment.
            return (TypeCreate, CarriesPayment(p));
        }

        // Refund is checked before payment, so a payload with paymentStatus "refunded" is a refund
        // even if its status is also "paid".
        var status = JsonText.Str(p, "paymentStatus")?.ToLowerInvariant();
        if (status is "refunded" or "partially_refunded")
        {
            return (TypeRefund, true);
        }

        if (CarriesPayment(p))
        {
            return (TypePayment, true);
        }

        // Line changes are not financial, and they count only when the payload has no refund
        // status and no payment marker.
        if (p.ContainsKey("itemChanges") || p.ContainsKey("items") || p.ContainsKey("appendItems"))
        {
            return (TypeLines, false);
        }

        return p.ContainsKey("status") ? (TypeStatus, false) : (TypeUpdate, false);
    }

    public static bool CarriesPayment(JsonObject o)
    {
        if (JsonText.Str(o, "status")?.ToLowerInvariant() == "paid")
        {
            return true;
        }

        if (JsonText.Str(o, "paymentStatus")?.ToLowerInvariant() == "paid")
        {
            return true;
        }

        // posPayment counts only as a JSON object holding total or method; an empty object or a
        // scalar does not.
        if (o["posPayment"] is not JsonObject pp)
        {
            return false;
        }

        return pp.ContainsKey("total") || pp.ContainsKey("method");
    }

    /// <summary>
    /// Build the idempotent wire request a local write drained into.
    /// <paramref name="deps"/> are the queue commands this one declares ordered behind.
    /// <paramref name="signalId"/> supplies the chain id; injectable for deterministic tests.
    /// </summary>
    public static CommandRequest Request(
        SignalCommand c,
        IReadOnlyList<string>? deps = null,
        Func<string>? signalId = null)
    {
        var chain = signalId ?? (() => SignalFile.SignalId());
        switch (c.Target)
        {
            case SignalTarget.Order o:
                var (type, financial) = ClassifyOrder(o.Action, c.Payload);
                var scope = new Dictionary<string, string>
                {
                    ["orderId"] = o.OrderId.ToUpperInvariant(),
                };
                if (!string.IsNullOrEmpty(c.LocationId))
                {
                    scope["locationId"] = c.LocationId;
                }

                // The payload is serialized once, so the stored payload and the intent built from
                // it see the same text, including the same chainId.
                var orderPayload = JsonText.Write(WithChainId(c.Payload!, chain));
                return new CommandRequest
                {
                    Type = type,
                    Route = OrderRoute(o.Action, o.DomainFolder, o.OrderId),
                    Entity = OrderEntity(o.OrderId),
                    Financial = financial,
                    Scope = scope,
                    PayloadJson = orderPayload,
                    Deps = deps ?? [],
                    V2 = PosOrderIntents.ForOrder(o.Action, o.OrderId, orderPayload),
                };
            case SignalTarget.Signal s:
                var key = SignalPath(s.TargetPath, s.Action, chain());
                return new CommandRequest
                {
                    Type = c.Type,
                    Route = $"{SignalPrefix}:{s.Bucket}:{key}",
                    Entity = c.Entity,
                    Scope = ScopeOf(c),
                    PayloadJson = JsonText.Write(WithChainId(c.Payload!, chain)),
                    Deps = deps ?? [],
                };
            // Raw puts carry their payload as given, with no chainId stamped.
            case SignalTarget.Put p:
                return new CommandRequest
                {
                    Type = c.Type,
                    Route = $"{PutPrefix}:{p.Bucket}:{p.Key}",
                    Entity = c.Entity,
                    Scope = ScopeOf(c),
                    PayloadJson = JsonText.Write(c.Payload!),
                    Deps = deps ?? [],
                };
            default:
                throw new ArgumentOutOfRangeException(nameof(c));
        }
    }

    /// <summary>
    /// The exact signal-file key for <paramref name="signalId"/>:
    /// <c>{id}.{target}</c>, where a <c>.json</c> name gains the action before its extension.
    /// </summary>
    public static string SignalPath(string targetPath, string action, string signalId)
    {
        var slash = targetPath.LastIndexOf('/');
        var dir = slash >= 0 ? targetPath[..slash] : "";
        var name = slash >= 0 ? targetPath[(slash + 1)..] : targetPath;
        // A ".json" name gets the action before its extension, so "a/cart.json" with action
        // "update" and id "X1" becomes "a/X1.cart.update.json". Any other name keeps its
        // extension, so "a/notes.txt" becomes "a/X1.notes.txt".
        var target = name.EndsWith(".json", StringComparison.Ordinal) ? name[..^5] + "." + action + ".json" : name;
        var file = signalId + "." + target;
        return dir.Length == 0 ? file : dir + "/" + file;
    }

    /// <summary>
    /// With no location id the scope is empty rather than holding an empty locationId entry.
    /// </summary>
    private static Dictionary<string, string> ScopeOf(SignalCommand c) => string.IsNullOrEmpty(c.LocationId)
        ? []
        : new Dictionary<string, string> { ["locationId"] = c.LocationId! };

    /// <summary>
    /// Queue-side payloads carry a <c>chainId</c>: supplied ones win, otherwise one is
    /// stamped from <paramref name="signalId"/>.
    /// </summary>
    private static JsonObject WithChainId(JsonObject payload, Func<string> signalId)
    {
        // The payload is cloned so that stamping the chainId never changes the caller's object.
        var stamped = (JsonObject)payload.DeepClone();
        // A chainId already in the payload is kept, so a payload that is queued again keeps its
        // chain.
        if (!stamped.ContainsKey("chainId"))
        {
            stamped["chainId"] = signalId();
        }

        return stamped;
    }
}
