using System.Text.Json.Nodes;
namespace Garvora.Business.Menu;
/// <summary>One location's four-channel picture — pure, no transport.
/// Immutable: JsonObjects are shared references; never mutate them.</summary>
public sealed record LocationChannels(
    JsonObject? WebMenu = null,
    bool        WebKnown = false,
    IReadOnlyList<SalesChannel>? Connected = null,
    IReadOnlyDictionary<SalesChannel, JsonObject>? Overrides = null)
{
    /// <summary>The Connected list with an empty default; never null.</summary>
    public IReadOnlyList<SalesChannel> ConnectedList => Connected ?? Array.Empty<SalesChannel>();
    /// <summary>
    /// Never null: a missing map reads as a new empty dictionary on every access.
    /// </summary>
    public IReadOnlyDictionary<SalesChannel, JsonObject> OverridesMap =>
        Overrides ?? new Dictionary<SalesChannel, JsonObject>();

    /// <summary>The single resolver. Web reads webMenu (hidden flag, hiddenModes, price); platforms read their
    /// override (hidden flag and platform price).</summary>
    public ChannelState Item(SalesChannel ch, string itemId) => ch == SalesChannel.Web
        ? ChannelVisibility.WebItem(WebMenu, itemId)
        : ChannelVisibility.PlatformItem(OverridesMap.GetValueOrDefault(ch), itemId);

    public ChannelState Category(SalesChannel ch, string categoryId) => ch == SalesChannel.Web
        ? ChannelVisibility.WebCategory(WebMenu, categoryId)
        : ChannelVisibility.PlatformCategory(OverridesMap.GetValueOrDefault(ch), categoryId);

    /// <summary>The channels this location actually has: Web only when the web menu is known; platforms only
    /// from the connected list that also have a saved override.</summary>
    public IReadOnlyList<SalesChannel> Channels
    {
        get
        {
            var list = new List<SalesChannel>();
            if (WebKnown) list.Add(SalesChannel.Web);
            // A connected platform without a saved override is left out; Web, when known, always
            // comes first, then platforms in connected order.
            list.AddRange(ConnectedList.Where(OverridesMap.ContainsKey));
            return list;
        }
    }

    /// <summary>The channel-indicator fold for one item (+ optional current category) across all channels:
    /// which channels hide it, the partial web hiding modes, which channels price it, and whether the category
    /// is the reason it is hidden.</summary>
    public ChannelSummary Summary(string itemId, string? categoryId)
    {
        var hidden = new List<SalesChannel>();
        var priced = new List<SalesChannel>();
        IReadOnlySet<WebHideMode> webModes = new HashSet<WebHideMode>();
        var categoryHidden = false;
        foreach (var ch in Channels)
        {
            var iHidden = Item(ch, itemId).Normalized();
            // With no category, only the item decides.
            var cHidden = categoryId is null ? ChannelState.Visible : Category(ch, categoryId).Normalized();
            // An item hidden on its own takes precedence, so the category is blamed only when the
            // item itself is visible.
            if (iHidden.Hidden) hidden.Add(ch);
            else if (cHidden.Hidden) { hidden.Add(ch); categoryHidden = true; }
            else
            {
                // Item and category modes combine; a mode set on either counts.
                var modes = new HashSet<WebHideMode>(iHidden.Modes.Concat(cHidden.Modes));
                if (ch == SalesChannel.Web && modes.Count > 0)
                {
                    // Every hide mode at once means fully hidden on Web, not partial.
                    if (modes.Count == SalesChannels.HideModes.Count) hidden.Add(ch);
                    else webModes = modes;
                    // All the modes came from the category, so it is the reason.
                    if (iHidden.Modes.Count == 0) categoryHidden = true;
                }
            }
            // Pricing is recorded even on a channel where the item is hidden.
            if (iHidden.Price is not null) priced.Add(ch);
        }
        return new ChannelSummary(hidden, webModes, priced, categoryHidden);
    }
}
