using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Models;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Lokasyon bazlı canlı taslak politikası (mod + izinli lokasyonlar; boş = hepsi).</summary>
public sealed record KdsDraftConfig
{
    public KdsDraftMode Mode { get; init; }

    /// <summary>
    /// Membership is exact and case-sensitive; an empty set means every location is allowed, as
    /// resolved in ModeFor.
    /// </summary>
    public IReadOnlySet<string> Locations { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Equality compares the location sets by content, so two configs with the same mode and the
    /// same ids in any order are equal.
    /// </summary>
    public bool Equals(KdsDraftConfig? other)
        => other is not null && Mode == other.Mode && Locations.SetEquals(other.Locations);

    /// <summary>
    /// Only Mode is hashed, because the set has no content-based hash; equal configs still hash
    /// equally.
    /// </summary>
    public override int GetHashCode() => Mode.GetHashCode();
}

/// <summary>Taslağa girecek tek bir sepet satırı.</summary>
public sealed record KdsDraftSourceLine(string ItemId, string? Name, double Quantity,
    IReadOnlyList<string> OptionNames, string? Note = null, bool Fresh = true);

/// <summary>KDS LIVE DRAFT (pure): sepet değiştikçe POS'un gönderdiği taslak çerçevesi;
/// mutfak ekranı oluşmakta olan siparişi gösterir.
/// Wire: <c>{"action":"kds.draft","draft":{…}}</c>.</summary>
public static class PosKdsLiveDraft
{
    /// <summary>Wire action.</summary>
    public const string WsAction = "kds.draft";

    /// <summary>Anlamlı bir taslak varken bu aralıkla yeniden gönderilir.</summary>
    public static readonly TimeSpan Pulse = TimeSpan.FromSeconds(40);

    /// <summary>En yeni durumu gönderme penceresi: burst'lerin sonuna bir kez (250 ms).</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    /// <summary>Wire satır ve seçenek tavanları.</summary>
    private const int MaxLines = 60;

    private const int MaxOpts = 12;

    /// <summary>
    /// An id must start with a letter or digit and can be at most 80 characters long; any line
    /// whose trimmed ItemId fails this is dropped from the draft.
    /// </summary>
    private static Regex IdRe { get; } = new("^[0-9A-Za-z][0-9A-Za-z_.:-]{0,79}$", RegexOptions.Compiled);

    /// <summary>Ayar yazısından taslak politikası (appearance.liveDraft ∈
    /// {off,immediate,next}, liveDraftLocations []). Geçersiz JSON → off.</summary>
    public static KdsDraftConfig ParseConfig(string text)
    {
        try
        {
            // Valid JSON that has no "appearance" object also gives the default config, and that
            // default mode is Off.
            return JsonNode.Parse(text)?["appearance"] is JsonObject a ? ConfigOf(a) : new KdsDraftConfig();
        }
        catch (JsonException) { return new KdsDraftConfig(); }
    }

    /// <summary>Zaten ayrışmış appearance nesnesinden politika.</summary>
    public static KdsDraftConfig ConfigOf(JsonObject appearance)
    {
        // Any value that is missing, not a string, or unknown, including a different casing,
        // resolves to Off.
        var mode = StringOf(appearance["liveDraft"]) switch
        {
            "immediate" => KdsDraftMode.Immediate,
            "next" => KdsDraftMode.Next,
            _ => KdsDraftMode.Off,
        };
        var locations = new HashSet<string>(StringComparer.Ordinal);
        if (appearance["liveDraftLocations"] is JsonArray arr)
            foreach (var node in arr)
            {
                var s = StringOf(node);
                // Empty strings and non-string entries are skipped; duplicates collapse in the
                // set.
                if (s is [_, ..]) locations.Add(s);
            }
        return new KdsDraftConfig { Mode = mode, Locations = locations };
    }

    private static string? StringOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Lokasyona çözümlenmiş mod: Mode Off ya da lokasyon yoksa Off; Locations dolu ve
    /// lokasyon listede değilse Off; aksi halde Mode.</summary>
    public static KdsDraftMode ModeFor(KdsDraftConfig cfg, string? locationId)
        => cfg.Mode == KdsDraftMode.Off || string.IsNullOrEmpty(locationId)
            ? KdsDraftMode.Off
            : (cfg.Locations.Count > 0 && !cfg.Locations.Contains(locationId) ? KdsDraftMode.Off : cfg.Mode);

    private static string? Clean(string? s, int max)
    {
        // Control characters and DEL become spaces before trimming, so a name that holds only
        // control characters ends up empty and is left out.
        var t = new string((s ?? "").Select(ch => ch < 32 || ch == 127 ? ' ' : ch).ToArray()).Trim();
        return t.Length <= max ? t : t[..max];
    }

    private static JsonObject? LineJson(KdsDraftSourceLine l)
    {
        var id = l.ItemId.Trim();
        // The negated comparison also rejects NaN; the allowed quantity range is (0, 9999].
        if (!IdRe.IsMatch(id) || !(l.Quantity > 0) || l.Quantity > 9999) return null;
        var o = new JsonObject { ["itemId"] = id };
        var name = Clean(l.Name, 120);
        if (name is [_, ..]) o["name"] = name;
        o["qty"] = l.Quantity;
        // Options are cleaned first, then empty ones are dropped, and only then is the list capped
        // at 12, so blank options never use up a slot.
        var opts = l.OptionNames.Select(x => Clean(x, 80)).Where(x => x is [_, ..]).Take(MaxOpts).ToList();
        if (opts.Count > 0) o["opts"] = new JsonArray(opts.Select(x => (JsonNode?)x).ToArray());
        var note = Clean(l.Note, 200);
        if (note is [_, ..]) o["note"] = note;
        return o;
    }

    /// <summary>Taslak zarfı. <paramref name="mode"/> lokasyona çözümlenmiş hali olmalı (<see cref="ModeFor"/>);
    /// Off → <c>null</c> (gönderilecek bir şey yok). <paramref name="orderId"/> varsa yalnız taze satırlar
    /// alınır; Next modunda son satır düşürülür. Geçerli satır kalmazsa <c>null</c>.</summary>
    public static JsonObject? Build(string draftId, string domain, string locationId, KdsDraftMode mode,
        IReadOnlyList<KdsDraftSourceLine> lines, string? orderId = null, string? orderNumber = null, string? label = null)
    {
        // Empty identifiers give no draft, the same as Off.
        if (mode == KdsDraftMode.Off || draftId.Length == 0 || domain.Length == 0 || locationId.Length == 0) return null;
        // When there is a target order, only lines marked Fresh are kept; FromTaking marks every
        // line as fresh.
        var src = orderId is not null ? lines.Where(l => l.Fresh).ToList() : lines.ToList();
        // The last line is removed before validation. With lines [A, B, C] in Next mode, only A
        // and B are sent; a single line gives null.
        if (mode == KdsDraftMode.Next && src.Count > 0) src.RemoveAt(src.Count - 1);
        // The 60-line cap applies after invalid lines are dropped.
        var arr = src.Select(LineJson).Where(l => l is not null).Take(MaxLines).ToList();
        if (arr.Count == 0) return null;
        // Only the domain is upper-cased; draftId and locationId are sent unchanged.
        var o = new JsonObject { ["draftId"] = draftId, ["domain"] = domain.ToUpperInvariant(), ["locationId"] = locationId };
        // The label reuses MaxLines as its length limit, so labels are cut to 60 characters.
        var lab = Clean(label, MaxLines);
        if (lab is [_, ..]) o["label"] = lab;
        if (orderId is not null) o["orderId"] = orderId;
        if (orderNumber is not null) o["orderNumber"] = orderNumber;
        o["lines"] = new JsonArray(arr.Select(l => (JsonNode?)l).ToArray());
        return o;
    }

    /// <summary>Ekran durumundan taslak. <c>null</c> → mutfağa gönderilecek bir şey yok (aktif değil,
    /// lokasyon yok ya da taslak modunda olmayan hedef sipariş). Eşlik eden satırlar taslağa alınmaz;
    /// etiket masa adı, yoksa hesap adıdır.</summary>
    public static JsonObject? FromTaking(TakingUi t, string draftId, KdsDraftConfig cfg)
    {
        if (!t.Active || t.Location is not LocationInfo loc) return null;
        var target = t.TargetOrder;
        // An existing order that is not in draft mode is never drafted.
        if (target is not null && !t.DraftMode) return null;
        return Build(draftId, loc.S3Prefix, loc.Id, ModeFor(cfg, loc.Id),
            t.Lines.Where(l => !l.IsCompanion).Select(l => new KdsDraftSourceLine(l.ItemId, l.Name, l.Quantity,
                l.OptionNames.Values.ToList(), l.Note, Fresh: true)).ToList(),
            target?.OrderId, target is { OrderNumber: > 0 } ? target.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
            string.IsNullOrWhiteSpace(t.Table?.Name) ? t.TabName : t.Table.Name);
    }

    /// <summary>Temizleme kaydı: önceki taslağın draftId/domain/locationId'si, boş satırlar ve
    /// <c>cleared=true</c>.</summary>
    public static JsonObject Cleared(JsonObject prev) => new()
    {
        ["draftId"] = prev["draftId"]?.DeepClone(), ["domain"] = prev["domain"]?.DeepClone(),
        ["locationId"] = prev["locationId"]?.DeepClone(), ["lines"] = new JsonArray(), ["cleared"] = true,
    };

    /// <summary>
    /// The draft is deep-cloned because a node can have only one parent; adding it directly would
    /// attach the caller's object to the frame.
    /// </summary>
    public static string Frame(JsonObject draft) => new JsonObject
    {
        ["action"] = WsAction, ["draft"] = draft.DeepClone(),
    }.ToJsonString();
}

/// <summary>Ardışık en-yeni-hal pompası: <c>null</c> geçerli "hiçbir şey" hali — gönderilmiş bir taslak
/// varken süpürme (<see cref="PosKdsLiveDraft.Cleared"/>) üretir; null'dan null'a geçiş bir şey üretmez.</summary>
public sealed class KdsDraftPump
{
    private JsonObject? _sent;

    /// <summary>Son gönderilen hal.</summary>
    public JsonObject? Current => _sent;

    /// <summary>İstenen hal. Önceki hal aynıysa <c>null</c> (göndermeye gerek yok).</summary>
    public JsonObject? Next(JsonObject? draft)
    {
        var before = _sent;
        _sent = draft;
        // A draft that is deep-equal to the one last sent returns null, so nothing is resent.
        // Going from non-null to null returns a clear record built from the previous draft.
        return draft is not null
            ? (JsonNode.DeepEquals(draft, before) ? null : draft)
            : (before is null ? null : PosKdsLiveDraft.Cleared(before));
    }
}
