using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>
/// The open caller's link to its call, kept per owner in a ConditionalWeakTable, so
/// the order created next names its call.
/// </summary>
public sealed class CallerLinks
{
    /// <summary>
    /// At most one link per instance; Start replaces any earlier one.
    /// </summary>
    private CallerLink? _link;

    /// <summary>One lock per instance.</summary>
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by owner reference; an entry lives only as long as its owner and does not keep it
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, CallerLinks> ByOwner = new();

    /// <summary>
    /// GetValue creates the instance on first use, so this always returns one.
    /// </summary>
    public static CallerLinks Of(object owner) => ByOwner.GetValue(owner, _ => new CallerLinks());

    /// <summary>The link awaiting its submit, or null.</summary>
    public CallerLink? Current { get { lock (_gate) { return _link; } } }

    public void Start(string callId, string locationId)
    {
        lock (_gate)
        {
            _link = new CallerLink(callId, locationId, null);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _link = null;
        }
    }

    /// <summary>Clear, but only when the current link is the one given.</summary>
    public void ClearIf(CallerLink link)
    {
        lock (_gate)
        {
            // An equal link that is not the same reference also clears it.
            if (ReferenceEquals(_link, link) || _link == link)
            {
                _link = null;
            }
        }
    }

    /// <summary>Copies the order fields of the current link into a create body (one lock).</summary>
    public void PutCreate(JsonObject payload, string orderId, string locationId)
    {
        // Reading the link and storing its successor share one lock, so a concurrent Start or
        // Clear cannot land in between.
        lock (_gate)
        {
            (JsonObject Body, CallerLink? Link) fields = PosCaller.OrderFields(_link, orderId, locationId);
            _link = fields.Link;
            foreach (KeyValuePair<string, JsonNode?> entry in fields.Body)
            {
                // Cloned because a JsonNode can have only one parent, and these nodes already
                // belong to the fields body.
                payload[entry.Key] = entry.Value?.DeepClone();
            }
        }
    }

    /// <summary>The same through the owner; nothing happens when the owner has no links.</summary>
    public static void PutCreate(object owner, JsonObject payload, string orderId, string locationId)
    {
        // TryGetValue never creates, so an owner without links leaves the payload untouched.
        if (ByOwner.TryGetValue(owner, out CallerLinks? links))
        {
            links.PutCreate(payload, orderId, locationId);
        }
    }
}
