/*
 * Turns raw JSON settings for a customer-facing display into a validated config. It narrows that
 * config to what the point-of-sale reports it can render, and builds the view for each incoming
 * frame. Sanitize replaces every missing, mistyped or unlisted field with a default. ApplySupport
 * then removes or downgrades whatever the terminal's support profile cannot show. Resolve and
 * ResolveFrame both run those two steps in that order, and a null result from either step means
 * legacy rendering. The text, URL, image and video helpers do the low-level cleaning that every
 * path shares.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Display;

public static class CustomerScreenRules
{
    /// <summary>
    /// Returns null only when raw is not a JSON object. Otherwise every field of the result has a
    /// value, either taken from the input or defaulted.
    /// </summary>
    public static CustomerScreenConfig? Sanitize(JsonNode? raw, IReadOnlySet<string>? hosts = null)
    {
        if (raw is not JsonObject o)
            return null; // corrupt sub-config safe-defaults to the legacy ticket display
        hosts ??= CustomerScreenCatalog.MediaHosts;

        var rev = 0;
        // Rev is accepted only as a whole non-negative number that fits an int. For example, 3 or
        // 3.0 gives 3, while 2.5, -1 or the string "3" gives 0.
        if (o["rev"] is JsonValue jr && jr.GetValueKind() == JsonValueKind.Number
            && jr.TryGetValue<double>(out var rd) && rd >= 0 && rd == Math.Floor(rd) && rd <= int.MaxValue)
            rev = (int)rd;
        // Only a literal JSON false disables the config. A missing value, null, the string "false"
        // or the number 0 all leave it enabled.
        var enabled = o["enabled"] is not JsonValue je || je.GetValueKind() != JsonValueKind.False;

        var blocks = o["blocks"] as JsonObject;
        var orderable = CustomerScreenCatalog.Blocks.Where(b => b.Orderable).ToList();
        var order = new List<string>();
        // Keeps the first occurrence of each string id that names an orderable catalog block,
        // dropping non-strings, unknown ids and repeats.
        if (blocks?["order"] is JsonArray ao)
            foreach (var v in ao)
            {
                var id = Str(v);
                if (id != null && orderable.Any(b => b.Id == id) && !order.Contains(id)) order.Add(id);
            }
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        if (blocks?["hidden"] is JsonArray ah)
            foreach (var v in ah)
            {
                var id = Str(v);
                // Hidden may also list blocks that are not orderable, but a block the catalog
                // marks Required is never hidden.
                if (id != null && CustomerScreenCatalog.Block(id) is { Required: false })
                    hidden.Add(id);
            }

        // Counts the blocks placed at the start, so the next one goes after them. Two start blocks
        // A then B end up as [A, B, …], not [B, A, …].
        var inserted = 0;
        foreach (var b in orderable)
        {
            if (order.Contains(b.Id)) continue;
            // An orderable block missing from the stored order is hidden if it is optional and
            // either the user hid it or it is off by default. A required block is always placed,
            // whatever its DefaultOn.
            if (!b.Required && (hidden.Contains(b.Id) || !b.DefaultOn))
            {
                hidden.Add(b.Id);
                continue;
            }
            switch (b.DefaultPlace)
            {
                case "start":
                    order.Insert(inserted++, b.Id);
                    break;
                case "beforeTotal":
                    // Goes just before "total" when it is present. For example, [items, total]
                    // becomes [items, X, total]; without "total" the block is appended.
                    var at = order.IndexOf("total");
                    if (at < 0) order.Add(b.Id); else order.Insert(at, b.Id);
                    break;
                default:
                    order.Add(b.Id);
                    break;
            }
        }

        // Blocks that can't be ordered and default off are listed as hidden.
        foreach (var b in CustomerScreenCatalog.Blocks)
            if (!b.Orderable && !hidden.Contains(b.Id) && !b.DefaultOn)
                hidden.Add(b.Id);

        // A block that appears in both order and hidden ends up hidden, because hidden wins here.
        var saneOrder = order.Where(id => !hidden.Contains(id)).ToList();

        var side = Str(o["layout"] is JsonObject lo ? lo["side"] : null);
        side = side != null && CustomerScreenCatalog.Sides.Contains(side) ? side : "full";

        var io = o["idle"] as JsonObject;
        var text = CleanText(io?["text"], CustomerScreenCatalog.IdleTextMax);
        var images = CleanImages(io?["images"], hosts);
        var mode = Str(io?["mode"]);
        mode = mode != null && CustomerScreenCatalog.IdleModes.Contains(mode) ? mode : "logo"; // absent → logo
        if (mode == "text" && text.Length == 0) mode = "logo"; // mode without content falls back
        if (mode == "images" && images.Count == 0) mode = "logo"; // same rule for the carousel
        var video = CleanVideo(io?["video"], hosts);
        if (mode == "video" && video == null) mode = "logo"; // same rule for the single clip
        // intervalSec is rounded and clamped by ClampInt, and falls back to the catalog default
        // when it is not a JSON number.
        var idle = new CustomerScreenIdle(
            mode,
            text,
            images,
            ClampInt(io?["intervalSec"], CustomerScreenCatalog.IdleIntervalMin, CustomerScreenCatalog.IdleIntervalMax, CustomerScreenCatalog.IdleIntervalDefault),
            video);

        var to = o["thanks"] as JsonObject;
        // Whether the thanks page is on comes from the hidden set, not from a field inside the
        // thanks object.
        var thanks = new CustomerScreenThanks(
            !hidden.Contains("thanks"),
            CleanText(to?["text"], CustomerScreenCatalog.ThanksTextMax),
            ClampInt(to?["seconds"], CustomerScreenCatalog.ThanksSecondsMin, CustomerScreenCatalog.ThanksSecondsMax, CustomerScreenCatalog.ThanksSecondsDefault));

        var th = o["theme"] as JsonObject;
        var themeId = Str(th?["id"]);
        themeId = themeId != null && ThemeIdRe.IsMatch(themeId) ? themeId : null;
        var themeBase = Str(th?["base"]);
        themeBase = themeBase == "light" || themeBase == "dark" ? themeBase : null;
        // The "own" theme needs both mode "own" and an id that matches ThemeIdRe. Anything else
        // uses the POS theme, and a valid base is kept either way.
        var theme = Str(th?["mode"]) == "own" && themeId != null
            ? new CustomerScreenTheme("own", themeId, themeBase)
            : new CustomerScreenTheme("pos", null, themeBase);

        var hdr = o["header"] as JsonObject;
        // The single logo node is wrapped in an array so CleanImages accepts either the
        // bare-string or the {url, source} form. DeepClone is needed because a System.Text.Json
        // node can belong to only one parent.
        var logo = hdr?["logo"] is { } ll
            ? CleanImages(new JsonArray(ll.DeepClone()), hosts).FirstOrDefault()
            : null;
        // The hidden list is written in catalog order, not in the order ids were added. ItemImages
        // needs a literal true, and TextSize falls back to "md".
        return new CustomerScreenConfig(rev, enabled, saneOrder,
            CustomerScreenCatalog.Blocks.Select(b2 => b2.Id).Where(hidden.Contains).ToList(),
            side, idle, thanks, theme,
            ItemImages: o["items"] is JsonObject hi && hi["images"] is JsonValue hij && hij.GetValueKind() == JsonValueKind.True,
            TextSize: (Str(o["text"] is JsonObject tto ? tto["size"] : null) is { } ts && CustomerScreenCatalog.TextSizes.Contains(ts)) ? ts : "md",
            Logo: logo);
    }

    /// <summary>
    /// Returns null when there is no config or the terminal does not read one, and callers treat
    /// null as legacy rendering. The Enabled flag is not consulted here.
    /// </summary>
    public static CustomerScreenConfig? ApplySupport(CustomerScreenConfig? cs, CustomerScreenSupport support)
    {
        if (cs == null || !support.Reads) return null;

        // A video on a POS that can't play video: show its poster as a still image.
        var idle = cs.Idle;
        // Falls back to the poster only when one exists, video is unsupported and images are
        // supported. The poster becomes a one-image carousel that keeps the video's source.
        if (idle.Mode == "video" && idle.Video is { PosterUrl: { } poster }
            && !support.IdleModes.Contains("video") && support.IdleModes.Contains("images"))
            idle = idle with { Mode = "images", Images = [new CustomerScreenImage(poster, idle.Video.Source)] };

        // The mode drops to "logo" and then to "legacy". For example, "text" on a terminal that
        // supports only logo becomes "logo".
        var mode = support.IdleModes.Contains(idle.Mode) ? idle.Mode
            : support.IdleModes.Contains("logo") ? "logo"
            : "legacy";

        // A block survives only if its support level is "full" or "presence", so a block missing
        // from support.Blocks is dropped. The video is kept only when the final mode is "video". A
        // support theme of "base" defaults to the dark base.
        return cs with
        {
            Blocks = cs.Blocks.Where(id => IsRenderable(support.Blocks.GetValueOrDefault(id))).ToList(),
            Thanks = cs.Thanks with { On = cs.Thanks.On && IsRenderable(support.Blocks.GetValueOrDefault("thanks")) },
            Side = support.Sides.Contains(cs.Side) ? cs.Side : "full",
            Idle = idle with { Mode = mode, Video = mode == "video" ? idle.Video : null },
            Theme = support.Theme switch
            {
                "none" => new CustomerScreenTheme("legacy", null, null),
                "base" => new CustomerScreenTheme("base", null, cs.Theme.Base ?? "dark"),
                _ => cs.Theme,
            },
            ItemImages = cs.ItemImages && support.ItemImages,
            TextSize = support.TextSize ? cs.TextSize : "md",
            Logo = support.HeaderLogo ? cs.Logo : null,
        };
    }

    /// <summary>The active workspace's config wins; otherwise the point's; otherwise
    /// none. <c>Active: null</c> means "nothing to show" → legacy rendering.</summary>
    public static CustomerScreenResolved Resolve(JsonObject? settings, string? activeWorkspaceId,
        CustomerScreenSupport support, IReadOnlySet<string>? hosts = null)
    {
        // The workspace lookup is skipped when there is no active workspace id.
        var ws = activeWorkspaceId == null ? null
            : (settings?["workspaces"] as JsonObject)?[activeWorkspaceId] as JsonObject;
        var workspaceScreen = ws?["customerScreen"] as JsonObject;
        var point = settings?["customerScreen"] as JsonObject;
        JsonObject? picked;
        string src;
        // The workspace config wins by being present, even if it is disabled or malformed. The
        // point config is then never consulted.
        if (workspaceScreen != null) { picked = workspaceScreen; src = "workspace"; }
        else if (point != null) { picked = point; src = "point"; }
        else { picked = null; src = "none"; }
        var config = Sanitize(picked, hosts);
        var active = ApplySupport(config, support);
        // Reports the source label, whether rendering fell back (active is null), the sanitized
        // Enabled flag (null when nothing was sanitized), the supported config and the raw object
        // picked.
        return new CustomerScreenResolved(src, active == null, config?.Enabled, active, picked);
    }

    /// <summary>Sanitize one customer-screen frame. The screen block runs through
    /// <see cref="Sanitize"/> + <see cref="ApplySupport"/> exactly like a live config;
    /// for ticket frames the blocks are then narrowed to what the ticket carries.</summary>
    public static CustomerScreenFrameView ResolveFrame(JsonObject frame,
        CustomerScreenSupport support, IReadOnlySet<string>? hosts = null)
    {
        hosts ??= CustomerScreenCatalog.MediaHosts;
        // Keeps only string entries of "lines", so numbers or objects in that array are skipped.
        var lines = (frame?["lines"] as JsonArray)?.Select(Str).Where(s => s != null).Select(s => s!).ToArray()
            ?? Array.Empty<string>();
        var screenO = frame?["screen"] as JsonObject;
        var config = ApplySupport(Sanitize(screenO, hosts), support);
        // Without a usable config, the frame renders legacy: "ticket" when it has lines, otherwise
        // "idle".
        if (config == null)
            return new("legacy", lines.Length > 0 ? "ticket" : "idle", lines, null, null, null, null, "", null);
        var ticket = frame?["ticket"] is JsonObject to ? ParseTicket(to, hosts) : null;

        var ticketRows = ticket?.Items ?? Array.Empty<CustomerScreenRow>();
        var ticketPhase = ticket?.Phase;
        string phase;
        string? flavor;
        // A ticket phase counts only if the catalog lists it. Otherwise the phase depends only on
        // whether lines exist, with the "lines" flavor.
        if (ticketPhase != null && CustomerScreenCatalog.Phases.Contains(ticketPhase))
        {
            phase = ticketPhase;
            // A ticket or payment phase without rows keeps its phase only when plain lines can
            // fill it. For example, payment with no rows and no lines becomes idle.
            if (phase is "ticket" or "payment" && ticketRows.Count == 0)
                phase = lines.Length > 0 ? phase : "idle"; // those pages need rows
            flavor = ticketRows.Count > 0 ? "ticket" : "lines";
        }
        else
        {
            phase = lines.Length > 0 ? "ticket" : "idle";
            flavor = "lines";
        }
        // A thanks phase turns into idle when the config has the thanks page switched off.
        if (phase == "thanks" && !config.Thanks.On) phase = "idle";
        var name = CleanText(screenO?["name"], 80);
        // The sanitized header logo wins. Otherwise the frame's own logoUrl is used only if
        // CleanImageUrl accepts it.
        var logoUrl = config.Logo?.Url
            ?? (Str(screenO?["logoUrl"]) is { } lu ? CleanImageUrl(lu, hosts) : null);
        // True when the frame carries any logoUrl string or the config has a logo. It feeds the
        // header check below.
        var logoPresent = screenO?["logoUrl"] is JsonValue ljv && ljv.GetValueKind() == JsonValueKind.String
            || config.Logo != null;
        // Phases other than ticket and payment return with no flavor and no block list.
        if (phase is not ("ticket" or "payment"))
            return new("config", phase, lines, config, null, null, ticket, name, logoUrl);
        // The lines flavor has no item rows to match blocks against, so no block list is computed.
        if (flavor != "ticket")
            return new("config", phase, lines, config, flavor, null, ticket, name, logoUrl);
        // A block is kept only when it belongs to this phase and the ticket carries its content.
        var allowed = config.Blocks.Where(id =>
        {
            // Drops blocks the catalog does not know or does not assign to this phase. For
            // example, a block assigned only to payment is removed on a ticket page.
            var b = CustomerScreenCatalog.Block(id);
            if (b == null || !b.Phases.Contains(phase)) return false;
            return id switch
            {
                "payQr" => ticket?.PayQr != null,
                "savings" => ticket?.Savings.Count > 0,
                "fees" => ticket?.Fees.Count > 0,
                "tips" => ticket?.Tips.Count > 0,
                "header" => name.Length > 0 || logoPresent, // the header needs a name or a logo
                _ => true,
            };
        }).ToList();
        return new("config", phase, lines, config, flavor, allowed, ticket, name, logoUrl);
    }

    /// <summary>
    /// Each row is built from non-object entries skipped, text fields defaulting to "" and an image
    /// URL kept only if CleanImageUrl accepts it. Total and payQr are null when absent, and payQr
    /// also needs a non-empty url string.
    /// </summary>
    public static CustomerScreenTicket? ParseTicket(JsonObject t, IReadOnlySet<string>? hosts = null)
    {
        hosts ??= CustomerScreenCatalog.MediaHosts;
        var items = t["items"] as JsonArray;
        return new CustomerScreenTicket(
            Str(t["phase"]),
            items == null ? Array.Empty<CustomerScreenRow>() : items.OfType<JsonObject>()
                .Select(x =>
                {
                    var qty = Str(x["qty"]) ?? "";
                    var n = Str(x["name"]) ?? "";
                    var a = Str(x["amount"]) ?? "";
                    var img = Str(x["imageUrl"]);
                    return new CustomerScreenRow(qty, n, a, img != null ? CleanImageUrl(img, hosts) : null);
                }).ToList().AsReadOnly(),
            ReadAmounts("savings"),
            Str(t["saved"]) ?? "",
            ReadAmounts("fees"),
            ReadAmounts("tips"),
            t["total"] is JsonObject to
                ? new CustomerScreenAmount(Str(to["label"]) ?? "", Str(to["amount"]) ?? "")
                : null,
            t["payQr"] is JsonObject pq && Str(pq["url"]) is { Length: > 0 } pqu
                ? new CustomerScreenPayQr(pqu, Str(pq["hint"]) ?? "")
                : null,
            CustomerScreenChange.Parse(t["change"]));

        // Reads one array of label/amount objects for savings, fees or tips, returning an empty
        // list when the key is missing or not an array.
        IReadOnlyList<CustomerScreenAmount> ReadAmounts(string key)
        {
            if (t[key] is not JsonArray arr)
                return Array.Empty<CustomerScreenAmount>();
            return arr.OfType<JsonObject>()
                .Select(x => new CustomerScreenAmount(Str(x["label"]) ?? "", Str(x["amount"]) ?? ""))
                .ToList();
        }
    }

    /// <summary>
    /// Only "full" and "presence" count as renderable, so null or any other level hides the block.
    /// </summary>
    internal static bool IsRenderable(string? level) => level is "full" or "presence";

    /// <summary>C0 and C1 control characters plus the Unicode line and paragraph
    /// separators.</summary>
    private static bool IsControl(int c) => c is
        >= 0 and <= 0x1F or >= 0x7F and <= 0x9F
        or 0x2028 or 0x2029; // line/paragraph separator

    /// <summary>
    /// A node that is not a JSON string yields "".
    /// </summary>
    public static string CleanText(JsonNode? v, int max) => Str(v) is { } s ? CleanText(s, max) : "";

    /// <summary>
    /// Collapses each run of whitespace, control characters or U+FEFF into one space between words,
    /// trimming both ends, and caps the result at max runes. For example, "  Hi\n\tthere " with max
    /// 80 gives "Hi there", and with max 4 gives "Hi t".
    /// </summary>
    public static string CleanText(string s, int max)
    {
        // Count runes so surrogate pairs are never split.
        var r = new StringBuilder(s.Length);
        var gap = false;
        var count = 0;
        foreach (var ru in s.EnumerateRunes())
        {
            var i = ru.Value;
            if (IsControl(i) || Rune.IsWhiteSpace(ru) || i == 0xFEFF)
            {
                gap = true;
                continue;
            }
            // The limit is checked before appending, so once max runes are written, the rest of
            // the input is ignored.
            if (count >= max) break;
            // The joining space counts toward max and is never added before the first visible
            // rune.
            if (gap && r.Length > 0) { r.Append(' '); count++; if (count >= max) break; }
            gap = false;
            r.Append(ru.ToString());
            count++;
        }
        return r.ToString();
    }

    /// <summary>
    /// Rounds half up with Floor(d + 0.5), so 7.5 gives 8 and -2.5 gives -2, then clamps to [min,
    /// max]. A non-number, NaN or infinity gives dflt.
    /// </summary>
    private static int ClampInt(JsonNode? v, int min, int max, int dflt)
        => v is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number
            && jv.TryGetValue<double>(out var d) && !double.IsNaN(d) && !double.IsInfinity(d)
                ? (int)Math.Clamp(Math.Floor(d + 0.5), min, max)
                : dflt;

    /// <summary>Validate a drawable image URL: scheme and host allow-listed,
    /// userinfo dropped, default port elided, ≤2048 chars.
    /// Returns the cleaned URL, or null = render nothing.</summary>
    public static string? CleanImageUrl(string url, IReadOnlySet<string>? hosts = null)
    {
        hosts ??= CustomerScreenCatalog.MediaHosts;
        // Rejects URLs longer than 2048 characters and anything that does not parse as an absolute
        // URI.
        if (url.Length > 2048 || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        var scheme = u.Scheme.ToLowerInvariant();
        if (!CustomerScreenCatalog.MediaSchemes.Contains(scheme)) return null;
        var host = u.Host.ToLowerInvariant();
        // The host is lowercased before lookup, so it matches lowercase entries in the allow-list.
        if (!hosts.Contains(host)) return null;
        // Default ports are omitted. For example, https on 443 adds nothing, while 8443 adds
        // ":8443".
        var port = u.IsDefaultPort ? "" : ":" + u.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Rebuilt from the escaped path, query and fragment only.
        var path = u.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment,
            UriFormat.UriEscaped);
        // Guarantees a leading slash, so the host and path never run together.
        if (path.Length == 0 || path[0] != '/') path = "/" + path;
        return $"{scheme}://{host}{port}{path}";
    }

    /// <summary>Validate a video clip's URL the same way an idle image is validated
    /// (<see cref="CleanImageUrl"/> — same scheme/host allow-lists), plus: the URL's
    /// path must end in an allow-listed video extension, and the (optional) poster
    /// goes through the same image cleaning. Returns the cleaned value, or null =
    /// don't configure a video at all.</summary>
    public static CustomerScreenVideo? CleanVideo(JsonNode? raw, IReadOnlySet<string>? hosts = null)
    {
        // The clip URL must pass the image rules and IsVideoPath. A missing or rejected poster
        // becomes null without discarding the video, and an unlisted source becomes null.
        if (raw is not JsonObject vo) return null;
        hosts ??= CustomerScreenCatalog.MediaHosts;
        var url = Str(vo["url"]);
        var u = url != null ? CleanImageUrl(url, hosts) : null;
        if (u == null || !IsVideoPath(u)) return null;
        var poster = Str(vo["posterUrl"]);
        var p = poster != null ? CleanImageUrl(poster, hosts) : null;
        var source = Str(vo["source"]);
        var src = source != null && CustomerScreenCatalog.MediaSources.Contains(source) ? source : null;
        return new CustomerScreenVideo(u, p, src);
    }

    /// <summary>The extension is checked against the URL's PATH, not its query — a
    /// trailing <c>?... .mp4</c> must not smuggle a non-video asset past the gate.</summary>
    public static bool IsVideoPath(string url)
    {
        // Returns false for anything that does not parse as an absolute URI.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        var path = u.AbsolutePath;
        var dot = path.LastIndexOf('.');
        // Takes the text after the last dot in the path, or the whole path when there is no dot.
        // For example, "/clip.MP4?x=1" gives "mp4".
        var ext = dot < 0 ? path : path[(dot + 1)..];
        return CustomerScreenCatalog.VideoExtensions.Contains(ext.ToLowerInvariant());
    }

    /// <summary>idle.images: 1–6 URLs, each run through the same
    /// <see cref="CleanImageUrl"/> the item-image path uses — an element that fails
    /// validation, a duplicate, and anything past the cap are all silently dropped,
    /// so an empty result means "no carousel". Accepts both a bare URL string and
    /// <c>{url, source?}</c>.</summary>
    private static List<CustomerScreenImage> CleanImages(JsonNode? raw, IReadOnlySet<string> hosts)
    {
        var outList = new List<CustomerScreenImage>();
        // Anything but an array yields an empty list, which Sanitize treats as no carousel.
        if (raw is not JsonArray arr) return outList;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var v in arr)
        {
            // The cap is checked before each element, so rejected or duplicate entries do not use
            // up slots.
            if (outList.Count >= CustomerScreenCatalog.IdleImagesMax) break;
            var obj = v as JsonObject;
            var url = obj != null ? Str(obj["url"]) : Str(v);
            if (url == null) continue;
            var u = CleanImageUrl(url, hosts);
            if (u == null || !seen.Add(u)) continue;
            // A source can only come from the object form; bare strings never carry one.
            var source = Str(obj?["source"]);
            string? s = source != null && CustomerScreenCatalog.MediaSources.Contains(source) ? source : null;
            outList.Add(new CustomerScreenImage(u, s));
        }
        return outList;
    }

    /// <summary>A JSON string node's value, null for anything else — the node's
    /// <c>GetValueKind() == String</c> check is what keeps a number/bool/object
    /// from being stringified into something an allow-list happens to accept.</summary>
    internal static string? Str(JsonNode? n)
        => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : null;

    /// <summary>
    /// Requires a lowercase ASCII letter first, then up to 31 letters, digits, underscores or
    /// hyphens, for at most 32 characters.
    /// </summary>
    private static readonly Regex ThemeIdRe = new("^[a-z][A-Za-z0-9_-]{0,31}$");
}
