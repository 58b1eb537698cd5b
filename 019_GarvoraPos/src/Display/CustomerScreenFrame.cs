using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// Сборка кадров экрана покупателя на кассе: агрегат экрана, чек и подгонка под лимит размера.
/// Сеть не нужна.
/// </summary>
public static class CustomerScreenFrame
{
    /// <summary>
    /// Агрегат экрана -> объект кадра. Тема подставляется конкретная: своя тема агрегата (mode own)
    /// или тема кассы. Пустое спасибо заменяется текстом по умолчанию. Больше 8 КиБ — без слайдов
    /// заставки; не влезло и так — null.
    /// </summary>
    public static JsonObject? Screen(
        JsonObject? section, string name, string? logoUrl, string thanksDefault,
        string posThemeId, string posThemeBase, Func<string, string?>? knownThemeBase = null)
    {
        if (section == null)
        {
            return null;
        }

        var t = section["theme"] as JsonObject;
        // own is the aggregate's theme id only when its mode is "own". Any other mode, or no theme
        // at all, falls back to the till theme.
        var own = CustomerScreenRules.Str(t?["mode"]) == "own" ? CustomerScreenRules.Str(t?["id"]) : null;
        var concrete = own == null
            ? new JsonObject { ["mode"] = "own", ["id"] = posThemeId, ["base"] = posThemeBase }
            // Своя тема агрегата: base из известных тем, иначе из агрегата, иначе dark.
            : new JsonObject
            {
                ["mode"] = "own",
                ["id"] = own,
                ["base"] = knownThemeBase?.Invoke(own) ?? CustomerScreenRules.Str(t?["base"]) ?? "dark",
            };
        var thanks = section["thanks"] as JsonObject;
        // Пустой текст спасибо заменяется текстом кассы.
        var thanksText = CustomerScreenRules.CleanText(thanks?["text"], CustomerScreenCatalog.ThanksTextMax);

        // Копия агрегата; имя и лого переписываются только непустыми.
        JsonObject Build(bool withImages)
        {
            var copy = (JsonObject)section.DeepClone();
            copy["theme"] = concrete.DeepClone(); // НЕ тот же узел: иначе он оказался бы дважды в одном документе.
            if (thanksText.Length == 0)
            {
                // Cloning the existing thanks object keeps its other fields, such as seconds, and
                // replaces only the text.
                var o = thanks == null ? new JsonObject() : (JsonObject)thanks.DeepClone();
                o["text"] = thanksDefault;
                copy["thanks"] = o;
            }

            // A blank till name leaves the aggregate's own name in place.
            if (!string.IsNullOrWhiteSpace(name))
            {
                copy["name"] = name;
            }

            if (!string.IsNullOrWhiteSpace(logoUrl))
            {
                copy["logoUrl"] = logoUrl;
            }
            // Без слайдов заставки; видео остаётся.
            if (!withImages && copy["idle"] is JsonObject idle)
            {
                idle.Remove("images");
            }

            return copy;
        }

        // Лого из header агрегата (тот же выбор, что у CustomerScreenRules.Sanitize) главнее переданного.
        var probe = new JsonObject { ["header"] = section["header"]?.DeepClone() };
        // Only the header goes to Sanitize, so the logo choice matches it without sanitizing the
        // rest of the section.
        var logo = CustomerScreenRules.Sanitize(probe)?.Logo?.Url;
        if (logo != null)
        {
            logoUrl = logo;
        }

        // Build reads logoUrl through the closure, so the header logo must be assigned above,
        // before either call.
        var full = Build(true);
        // The limit counts UTF-8 bytes of the compact JSON, so each Cyrillic letter costs two
        // bytes.
        if (Bytes(full) <= CustomerScreenCatalog.ConfigBytes)
        {
            return full;
        }

        var noImages = Build(false);
        return Bytes(noImages) <= CustomerScreenCatalog.ConfigBytes ? noImages : null;
    }

    /// <summary>
    /// Кадр чека. Для фаз thanks и idle — только фаза (и сдача в thanks). itemImages — фото строк;
    /// ссылка проходит через CustomerScreenRules.CleanImageUrl с allow-list хостов, не прошла — поля нет.
    /// </summary>
    public static JsonObject Ticket(CustomerScreenTicket t, bool itemImages = false, IReadOnlySet<string>? hosts = null)
    {
        // A null phase is sent as "ticket". It fails both checks below, so it gets the full ticket
        // body.
        var o = new JsonObject { ["phase"] = t.Phase ?? "ticket" };
        if (t.Phase == "thanks" && t.Change is { } ch)
        {
            o["change"] = ch.ToJson();
        }

        if (t.Phase is "thanks" or "idle")
        {
            return o;
        }

        // Больше 200 строк: первые 199 и строка «… +N».
        const int segment = 200;
        // Example: 250 items give the first 199 plus a row "… +51", so the array never exceeds 200
        // rows.
        IReadOnlyList<CustomerScreenRow> items = t.Items.Count <= segment
            ? t.Items
            : [.. t.Items.Take(segment - 1), new CustomerScreenRow("", $"… +{t.Items.Count - (segment - 1)}", "")];
        o["items"] = new JsonArray(items.Select(i =>
        {
            var row = new JsonObject { ["qty"] = i.Qty, ["name"] = i.Name, ["amount"] = i.Amount };
            if (itemImages && i.ImageUrl is { } u && CustomerScreenRules.CleanImageUrl(u, hosts) is { } clean)
            {
                row["imageUrl"] = clean; // строка без валидной ссылки — без поля.
            }

            return (JsonNode)row;
        }).ToArray());
        static JsonArray Arr(IEnumerable<CustomerScreenAmount> xs) => new(
            xs.Select(n => (JsonNode)new JsonObject { ["label"] = n.Label, ["amount"] = n.Amount }).ToArray());
        o["savings"] = Arr(t.Savings);
        if (t.Saved.Length > 0)
        {
            o["saved"] = t.Saved;
        }

        o["fees"] = Arr(t.Fees);
        o["tips"] = Arr(t.Tips);
        if (t.Total is { } total)
        {
            o["total"] = new JsonObject { ["label"] = total.Label, ["amount"] = total.Amount };
        }

        if (t.PayQr is { } qr)
        {
            o["payQr"] = new JsonObject { ["url"] = qr.Url, ["hint"] = qr.Hint };
        }

        return o;
    }

    /// <summary>
    /// Подгонка кадра вместе со строками под лимит байт: всё как есть; чек без фото строк; экран без
    /// чека; иначе оба null.
    /// </summary>
    public static (JsonObject? Screen, JsonObject? Ticket) Fit(
        IReadOnlyList<string> lines, JsonObject? screen, JsonObject? ticket, int limit = CustomerScreenCatalog.FrameBytes)
    {
        // Every step is measured together with the lines, because they share the same limit.
        if (Bytes(Payload(lines, screen, ticket)) <= limit)
        {
            return (screen, ticket);
        }

        // Чек без фото строк — только если фото в нём есть, иначе тот же кадр дважды.
        if (ticket?["items"] is JsonArray its && its.OfType<JsonObject>().Any(i => i.ContainsKey("imageUrl")))
        {
            // Working on a clone leaves the caller's ticket with its images.
            var noImgs = (JsonObject)ticket.DeepClone();
            foreach (var i in ((JsonArray)noImgs["items"]!).OfType<JsonObject>())
            {
                i.Remove("imageUrl");
            }

            if (Bytes(Payload(lines, screen, noImgs)) <= limit)
            {
                return (screen, noImgs);
            }
        }

        // Экран без чека; не влезло и так — ничего.
        return Bytes(Payload(lines, screen, null)) <= limit ? (screen, null) : (null, null);
    }

    private static int Bytes(JsonNode n) => Encoding.UTF8.GetByteCount(n.ToJsonString());

    private static JsonObject Payload(IReadOnlyList<string> lines, JsonObject? s, JsonObject? t)
    {
        var o = new JsonObject { ["lines"] = new JsonArray(lines.Select(l => (JsonNode)JsonValue.Create(l)!).ToArray()) };
        if (s != null)
        {
            // A JsonNode can have only one parent. Attaching the caller's object directly would
            // fail if it already has one, and it would tie that object to this throwaway payload.
            o["screen"] = s.DeepClone();
        }

        if (t != null)
        {
            o["ticket"] = t.DeepClone();
        }

        return o;
    }
}
