/*
 * Converts between the shift-tasks wire JSON and the ShiftBoard model, and builds the JSON bodies
 * for each task request. ParseBoard parses the response text leniently and passes its "board"
 * object to Board. Board maps each tag through TagOf and each task through TaskOf; both share
 * TrOf, StrMap and User for nested objects. Missing scalar fields become empty strings, zero or
 * fixed defaults, while missing nested objects become null. Every request builder returns an
 * object with "action" and "locationId", WithLang can add a normalized "lang", and NotePlain gives
 * a plain-text view of HTML notes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Business.Data;

namespace Garvora.Business.ShiftTasks;

/// <summary>Кодек задач ↔ wire-JSON здачі змін.</summary>
public static class ShiftTasksCodec
{
    // MARK: Парсинг

    public static ShiftBoard ParseBoard(string body)
    {
        var options = new System.Text.Json.JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        };
        // Trailing commas and comments are accepted. A top-level array, scalar or JSON null is not
        // a JsonObject, so it is rejected here.
        if (System.Text.Json.Nodes.JsonNode.Parse(body, documentOptions: options) is not JsonObject root)
        {
            throw new System.Text.Json.JsonException("cash-shift: ответ — не объект");
        }
        // A missing or non-object "board" reaches Board as null and yields an empty ShiftBoard
        // rather than an error.
        return Board(root["board"] as JsonObject);
    }

    public static ShiftBoard Board(JsonObject? b)
    {
        if (b is null)
        {
            return new ShiftBoard();
        }
        // SchemaVersion falls back to 1, not 0. TrInfo stays null unless "trInfo" is an object.
        return new ShiftBoard
        {
            SchemaVersion = b.Int("schemaVersion") ?? 1,
            LocationId = b.Str("locationId") ?? "",
            UpdatedAt = b.Str("updatedAt") ?? "",
            Tags = Wire.Objects(b["tags"]).Select(TagOf).ToList(),
            Tasks = Wire.Objects(b["tasks"]).Select(TaskOf).ToList(),
            TrInfo = b["trInfo"] is JsonObject i ? new ShiftTrInfo(i.Str("lang") ?? "", i.Str("paused") ?? "") : null,
        };
    }

    private static ShiftTag TagOf(JsonObject t) => new(t.Str("id") ?? "", t.Str("name") ?? "", t.Str("color") ?? "")
    {
        Tr = TrOf(t["tr"]),
    };

    private static ShiftTr? TrOf(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }
        // The "sl" and "f" maps go through StrMap, so a missing or malformed map becomes an empty
        // dictionary, never null.
        return new ShiftTr(o.Str("src") ?? "", StrMap(o["sl"]), StrMap(o["f"]), o.StrList("pending"));
    }

    private static System.Collections.Generic.IReadOnlyDictionary<string, string> StrMap(JsonNode? n)
    {
        var dict = new Dictionary<string, string>();
        if (n is not JsonObject o)
        {
            return dict;
        }
        foreach (var (k, v) in o)
        {
            // Values that are not strings, such as numbers, nested objects or JSON null, are
            // skipped without error.
            if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
            {
                dict[k] = s;
            }
        }
        return dict;
    }

    private static ShiftUser? User(JsonNode? n)
    {
        if (n is not JsonObject o)
        {
            return null;
        }
        return new ShiftUser(o.Str("sub") ?? "", o.Str("name") ?? "");
    }

    /// <summary>
    /// Status defaults to "open" and Priority to "normal". BlockedBy and DoneRequires are null
    /// unless their keys hold objects.
    /// </summary>
    private static ShiftTask TaskOf(JsonObject t) => new()
    {
        Id = t.Str("id") ?? "",
        Title = t.Str("title") ?? "",
        Note = t.Str("note") ?? "",
        Tags = t.StrList("tags"),
        Status = t.Str("status") ?? "open",
        Priority = t.Str("priority") ?? "normal",
        DueDate = t.Str("dueDate") ?? "",
        SortOrder = t.IntOr("sortOrder", 0),
        CreatedBy = User(t["createdBy"]),
        CreatedAt = t.Str("createdAt") ?? "",
        UpdatedAt = t.Str("updatedAt") ?? "",
        DoneBy = User(t["doneBy"]),
        DoneAt = t.Str("doneAt") ?? "",
        BlockedBy = t["blockedBy"] is JsonObject b
            ? new ShiftBlocker(b.Str("kind") ?? "", b.Str("ref") ?? "", b.Str("note") ?? "", b.Str("setBy") ?? "", b.Str("setAt") ?? "")
            : null,
        DependsOn = t.StrList("dependsOn"),
        EstimateMinutes = t.IntOr("estimateMinutes", 0),
        DoneRequires = t["doneRequires"] is JsonObject d ? new ShiftDoneRule(d.Bool("photo"), d.Bool("note"), d.Bool("subtasks")) : null,
        TemplateId = t.Str("templateId") ?? "",
        RescheduleCount = t.IntOr("rescheduleCount", 0),
        NoteFormat = t.Str("noteFormat") ?? "",
        Tr = TrOf(t["tr"]),
    };

    // MARK: Мова → код перекладу (без регіонального суфікса)

    public static string? NormLang(string? lang)
    {
        // Example: " pt-BR " becomes "pt-br", the dash is at index 2, and the result is "pt".
        // "iw_IL" is cut to "iw" and then mapped to "he". Null, blank input, or input starting
        // with a dash or underscore all reduce to "" and return null.
        var n = (lang ?? "").Trim().ToLowerInvariant();
        var dash = n.IndexOfAny(['-', '_']);
        if (dash >= 0)
        {
            n = n[..dash];
        }
        return n switch
        {
            "" => null,
            "iw" => "he",
            "in" => "id",
            "nb" or "nn" => "no",
            "ge" => "ka",
            _ => n,
        };
    }

    public static JsonObject WithLang(JsonObject body, string? lang)
    {
        // Mutates and returns the same body. When normalization yields null, no "lang" key is
        // written and any existing one is left as it is.
        if (NormLang(lang) is { } n)
        {
            body["lang"] = n;
        }
        return body;
    }

    // MARK: Текстовий зріз нотатки

    public static string NotePlain(string note, string format) => format switch
    {
        "html" => HtmlText(note),
        _ => note,
    };

    /// <summary>
    /// Order matters. Task-list items must be replaced before the generic &lt;li&gt; rule runs, or
    /// they would become plain bullets. For example, &lt;li data-type="taskItem"
    /// data-checked="true"&gt;&lt;p&gt;Cash&lt;/p&gt;&lt;/li&gt; becomes "☑ Cash".
    /// </summary>
    private static string HtmlText(string note)
    {
        string s = note;
        s = Regex.Replace(
            s,
            "<li\\b[^>]*data-type=\"taskItem\"[^>]*>",
            m => m.Value.Contains("data-checked=\"true\"", StringComparison.Ordinal) ? "\n☑ " : "\n☐ ",
            RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<li\\b[^>]*>", "\n• ", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<br\\s*/?>|</p>|</h[1-6]>|</blockquote>|</pre>", "\n", RegexOptions.IgnoreCase);
        // Runs after the newline-producing rules, so it removes every remaining tag, including the
        // <ul> and <p> openers.
        s = Regex.Replace(s, "<[^>]*>", "");
        // &amp; is decoded last, so "&amp;lt;" becomes the literal "&lt;" and not "<".
        s = s.Replace("&nbsp;", " ").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
            .Replace("&#39;", "'").Replace("&#x27;", "'").Replace("&amp;", "&");
        // Drops trailing spaces and blank lines but keeps each line's leading indentation. Only
        // the final Trim removes the leading newline added by the first list item.
        var lines = s.Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0);
        return string.Join("\n", lines).Trim();
    }

    // MARK: Тіла запитів

    public static JsonObject TasksGetBody(string locationId) =>
        new() { ["action"] = "tasks_get", ["locationId"] = locationId };

    public static JsonObject TaskAddBody(
        string locationId,
        string title,
        string? note = null,
        IReadOnlyList<string>? tags = null,
        string? status = null,
        string? priority = null,
        string? dueDate = null)
    {
        // PutOpt leaves out null, empty and whitespace-only optional fields, so a new task carries
        // only the fields that have content.
        var t = new JsonObject { ["title"] = title };
        PutOpt(t, "note", note);
        PutTags(t, "tags", tags);
        PutOpt(t, "status", status);
        PutOpt(t, "priority", priority);
        PutOpt(t, "dueDate", dueDate);
        return new JsonObject { ["action"] = "task_add", ["locationId"] = locationId, ["task"] = t };
    }

    public static JsonObject TaskUpdateBody(
        string locationId,
        string taskId,
        string? title = null,
        string? note = null,
        IReadOnlyList<string>? tags = null,
        string? status = null,
        string? priority = null,
        string? dueDate = null,
        int? sortOrder = null)
    {
        // The patch uses PutStr. A null argument leaves its key out, but an empty string is sent
        // as it is, unlike in TaskAddBody.
        var patch = new JsonObject();
        PutStr(patch, "title", title);
        PutStr(patch, "note", note);
        PutTags(patch, "tags", tags);
        PutStr(patch, "status", status);
        PutStr(patch, "priority", priority);
        PutStr(patch, "dueDate", dueDate);
        if (sortOrder is { } s)
        {
            patch["sortOrder"] = s;
        }
        return new JsonObject { ["action"] = "task_update", ["locationId"] = locationId, ["taskId"] = taskId, ["patch"] = patch };
    }

    /// <summary>Без kind blocker надсилається як null.</summary>
    public static JsonObject TaskBlockBody(string locationId, string taskId, string? kind = null, string? @ref = null, string? note = null)
    {
        // When kind is null, "blocker" is still written, with a JSON null value, and ref and note
        // are ignored.
        JsonObject? blocker = null;
        if (kind is { } k)
        {
            blocker = new JsonObject { ["kind"] = k };
            PutOpt(blocker, "ref", @ref);
            PutOpt(blocker, "note", note);
        }
        return new JsonObject { ["action"] = "task_block", ["locationId"] = locationId, ["taskId"] = taskId, ["blocker"] = blocker };
    }

    public static JsonObject TaskDeleteBody(string locationId, string taskId) =>
        new() { ["action"] = "task_delete", ["locationId"] = locationId, ["taskId"] = taskId };

    public static JsonObject TagsSaveBody(string locationId, IReadOnlyList<ShiftTag> tags)
    {
        var arr = new JsonArray();
        foreach (var tag in tags)
        {
            var o = new JsonObject();
            // Tags whose Id is blank are sent without an "id" key. Name and color are always
            // written.
            if (!string.IsNullOrWhiteSpace(tag.Id))
            {
                o["id"] = tag.Id;
            }
            o["name"] = tag.Name;
            o["color"] = tag.Color;
            arr.Add(o);
        }
        return new JsonObject { ["action"] = "tags_save", ["locationId"] = locationId, ["tags"] = arr };
    }

    private static void PutOpt(JsonObject o, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            o[key] = value;
        }
    }

    private static void PutStr(JsonObject o, string key, string? value)
    {
        if (value is not null)
        {
            o[key] = value;
        }
    }

    private static void PutTags(JsonObject o, string key, IReadOnlyList<string>? value)
    {
        // A null list leaves the key out, while an empty list is sent as an empty array.
        if (value is not null)
        {
            o[key] = Wire.StrArr(value);
        }
    }
}
