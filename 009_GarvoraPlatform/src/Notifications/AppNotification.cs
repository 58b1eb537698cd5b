using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Push, polling və WNS eyni obyektə çevrilir.
/// </summary>
public sealed record AppNotification
{
    public required IReadOnlyDictionary<string, string> Data { get; init; }

    public string? Title { get; init; }

    public string? Body { get; init; }

    /// <summary>Toast etiketi kimi də işlədilir — eyni sifariş push və lokal poll-də ikiqat yığılmır.</summary>
    public string? CollapseKey { get; init; }

    /// <summary>
    /// Set from the caller's flag or from Data["priority"] == "high"; either one is enough.
    /// </summary>
    public bool High { get; init; }

    public IReadOnlyList<NotificationButton> Buttons { get; init; } = [];

    /// <summary>
    /// <c>&lt;toast scenario=&gt;</c> dəyəri; null — normal toast.
    /// </summary>
    public string? Scenario { get; init; }

    /// <summary>
    /// Səssiz toast.
    /// </summary>
    public bool Silent { get; init; }

    /// <summary>
    /// Ekranda qalma müddəti; toast həmin qədərdən sonra avtomatik yox olur.
    /// </summary>
    public TimeSpan? ExpiresIn { get; init; }

    /// <summary>
    /// Gövdə toast şablonunda <c>{body}</c> bağlaması kimi yazılır (<see cref="ToastXml.BodyKey"/>).
    /// </summary>
    public bool BindBody { get; init; }

    /// <summary>
    /// İdempotentlik açarı: mesaj birdən çox kanaldan gəlsə toast yalnız bir dəfə göstərilir (<see cref="NotificationCenter"/>).
    /// </summary>
    public string? EventId => Data.GetValueOrDefault("eventId");

    /// <summary><c>type</c>, qısaltması <c>t</c>.</summary>
    public string? Type => Data.GetValueOrDefault("type") ?? Data.GetValueOrDefault("t");

    /// <summary>
    /// İstifadəçiyə göstərilən bildirişdir (başlıq və ya gövdə var).
    /// </summary>
    public bool Visible => !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Body);

    /// <summary>Açar-dəyər lüğəti — push bridge-lərinin hamısı onu eyni cür düzəldir.</summary>
    public static AppNotification FromData(
        IReadOnlyDictionary<string, string> data,
        string? collapseKey = null,
        bool high = false) => new()
        {
            Data = data,
            Title = data.GetValueOrDefault("title"),
            Body = data.GetValueOrDefault("body"),
            CollapseKey = collapseKey ?? data.GetValueOrDefault("collapseKey"),
            High = high || data.GetValueOrDefault("priority") == "high",
        };

    /// <summary>
    /// Push JSON-undan. Anlaşılmayan xam data null-dur.
    /// </summary>
    public static AppNotification? FromRaw(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A valid JSON array or scalar at the root is treated like unparseable input and
            // yields null.
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var data = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (k, v) in o)
            {
                // Non-string scalars keep their JSON text (a number 5 becomes "5", true becomes
                // "true"); nested objects and arrays are dropped because they are not JsonValue.
                if (v is JsonValue jv) data[k] = jv.TryGetValue<string>(out var s) ? s! : jv.ToJsonString();
            }
            return FromData(data);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Polling ilə gələn qeyd normallaşmış obyektə çevrilir.</summary>
    public static AppNotification FromInbox(InboxEvent e)
    {
        // A copy of the inbox data, so adding eventId does not change the caller's InboxEvent; the
        // record's EventId wins over any "eventId" already in Data.
        var data = new Dictionary<string, string>(e.Data, StringComparer.Ordinal)
        {
            ["eventId"] = e.EventId,
        };
        // TryAdd keeps a "type" already present in Data, so the record's Type only fills a gap.
        if (!string.IsNullOrEmpty(e.Type)) data.TryAdd("type", e.Type);

        // An empty CollapseKey becomes null so FromData can fall back to a "collapseKey" entry in
        // Data.
        return FromData(
            data,
            string.IsNullOrEmpty(e.CollapseKey) ? null : e.CollapseKey,
            e.Priority == "high") with
            {
                Title = string.IsNullOrEmpty(e.Title) ? data.GetValueOrDefault("title") : e.Title,
                Body = string.IsNullOrEmpty(e.Body) ? data.GetValueOrDefault("body") : e.Body,
            };
    }
}
