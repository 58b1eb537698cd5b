using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using global::System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Client-side fast channel: the subscribed order docs the bridge has pushed,
/// keyed by orderId, each stamped with the per-order tag it rides under.
/// This only stores docs and computes the <c>have</c> set.
///
/// <para>Tag discipline: the admitted tag is wholly replaced by an inbound tag, never edited
/// in place; a redelivered (orderId, tag) is a no-op that reports no change.</para>
/// </summary>
public sealed class LanOrderDocStore {
    /// <summary>orderId form: letters, digits, _ or -, 1 to 80 characters; matched after
    /// uppercasing.</summary>
    public static readonly Regex OrderIdForm = new("^[A-Za-z0-9_-]{1,80}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys are uppercased before every lookup and insert, so ordinal comparison matches any casing
    /// of the same wire id.
    /// </summary>
    private readonly Dictionary<string, LanOrderDoc> _byId = new(System.StringComparer.Ordinal);

    /// <summary>Set by a <c>doc.err forbidden</c>; cleared by an accepted <c>doc</c> frame or
    /// <see cref="Clear"/>.</summary>
    public bool Forbidden { get; private set; }

    /// <summary>A copy of the held docs keyed by orderId: the per-order tag + verbatim data.</summary>
    public IReadOnlyDictionary<string, LanOrderDoc> Docs =>
        new Dictionary<string, LanOrderDoc>(_byId, System.StringComparer.Ordinal);

    /// <summary>orderId → held tag, for the <c>doc.sub</c> <c>have</c> map.</summary>
    public IReadOnlyDictionary<string, string> Have() =>
        _byId.ToDictionary(kv => kv.Key, kv => kv.Value.Tag, System.StringComparer.Ordinal);

    /// <summary>Apply one inbound frame. Returns whether the held docs changed.
    /// Malformed frames are dropped.</summary>
    public bool Accept(JsonObject frame, long nowMs, string from) {
        // A frame without "t" yields null and falls to the default branch, so it is dropped with
        // no change.
        var t = JsonText.Str(frame, "t");
        switch (t) {
            case "doc": {
                // Uppercase the orderId once at the wire boundary, so held keys are canonical from here.
                var orderId = JsonText.Str(frame, "orderId")?.ToUpperInvariant();
                if (orderId is null || !OrderIdForm.IsMatch(orderId)) {
                    return false;
                }

                var tag = JsonText.Str(frame, "tag");
                var data = frame["data"] as JsonObject;
                if (tag is null || data is null) {
                    return false;
                }

                // Meta is checked before the redelivery guard, so a frame with unusable meta
                // leaves any held doc and its tag untouched.
                var meta = LanOrderDocMeta.FromJson(frame["meta"] as JsonObject);
                if (meta is null) {
                    return false;
                }

                // Data without its own orderId is accepted. The comparison ignores case because
                // the envelope id is already uppercased and the data id is not.
                var dataOrderId = JsonText.Str(data, "orderId");
                if (dataOrderId is not null && !string.Equals(
                        dataOrderId,
                        orderId,
                        System.StringComparison.OrdinalIgnoreCase)) {
                    return false; // data disagrees with its own envelope
                }

                // Forbidden clears before the redelivery check, so even a redelivered doc lifts it
                // while Accept still returns false.
                Forbidden = false;
                if (_byId.TryGetValue(orderId, out var existing) && existing.Tag == tag) {
                    return false; // redelivery guard: no work
                }

                // The deep clone keeps later edits to the inbound frame out of the held doc. A new
                // tag replaces meta, data, sender and receive time together.
                _byId[orderId] = new LanOrderDoc(
                    orderId, tag, meta, (JsonObject)data.DeepClone(), from, nowMs);
                return true;
            }
            case "doc.gone": {
                var goneId = JsonText.Str(frame, "orderId")?.ToUpperInvariant();
                // Remove returns false for an id that is not held, so an unknown gone reports no
                // change.
                return goneId is not null && _byId.Remove(goneId);
            }
            case "doc.err": {
                if (JsonText.Str(frame, "orderId") is not null ||
                    JsonText.Str(frame, "code") != "forbidden") {
                    return false; // only an order-less forbidden error is acted on
                }

                // Forbidden is set even when nothing is held. The return value reports only doc
                // changes, never the flag.
                Forbidden = true;
                if (_byId.Count == 0) {
                    return false;
                }

                _byId.Clear();
                return true;
            }
            default:
                return false;
        }
    }

    public void Clear() {
        _byId.Clear();
        Forbidden = false;
    }

    /// <summary>doc.sub frame with its <c>have</c> map: orderId → tag.</summary>
    public static JsonObject Sub(IReadOnlyDictionary<string, string> have) =>
        new() {
            ["t"] = "doc.sub",
            ["have"] = new JsonObject(have.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)))
        };

    public static JsonObject Unsub() => new() { ["t"] = "doc.unsub" };

    /// <summary>
    /// Exactly the t values that Accept acts on.
    /// </summary>
    public static bool IsFrame(string? t) =>
        t is "doc" or "doc.gone" or "doc.err";
}
