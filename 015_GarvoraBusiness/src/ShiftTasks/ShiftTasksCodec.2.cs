/*
 * Converts the shift task board between JSON and typed records, and builds the JSON bodies of
 * action requests. ParseBoard reads a raw response and passes its "board" object to Board, which
 * maps tags and tasks through TagOf, TaskOf and User, using fallback values where fields are
 * missing. Each *Body method returns an object with "action" and "locationId", nesting a task,
 * patch, blocker or tag array where needed. PutOpt, PutStr and PutTags decide which optional
 * fields reach the wire.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Кодек табло задач — ЕДИНСТВЕННОЕ место, которое знает JSON-форму (локация + теги + shiftboard).
/// </summary>
public static class ShiftTasksCodec
{
    /// <summary>Табло из raw-ответа action-запроса (поле board).</summary>
    public static ShiftBoard ParseBoard(string body)
    {
        // Trailing commas and comments in the input are tolerated instead of causing a parse
        // error.
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        // Malformed JSON throws from Parse itself. A valid non-object, such as an array or literal
        // null, fails the cast and throws JsonException here.
        var root = JsonNode.Parse(body, documentOptions: options) as JsonObject
            ?? throw new JsonException("cash-shift: ответ — не объект");
        // A missing or non-object "board" becomes null, which Board turns into an empty ShiftBoard
        // rather than an error.
        return Board(root["board"] as JsonObject);
    }

    /// <summary>ShiftBoard из JSON-объекта; null — пустое табло.</summary>
    public static ShiftBoard Board(JsonObject? b) => b is null ? new() : new ShiftBoard
    {
        SchemaVersion = Wire.Int(b, "schemaVersion") ?? 1,
        LocationId = Wire.Str(b, "locationId") ?? "",
        UpdatedAt = Wire.Str(b, "updatedAt") ?? "",
        Tags = [.. Wire.Objects(b["tags"]).Select(TagOf)],
        Tasks = [.. Wire.Objects(b["tasks"]).Select(TaskOf)],
    };

    /// <summary>
    /// Missing fields become empty strings, so a tag without an id still parses.
    /// </summary>
    private static ShiftTag TagOf(JsonObject t) => new(Wire.Str(t, "id") ?? "", Wire.Str(t, "name") ?? "", Wire.Str(t, "color") ?? "");

    /// <summary>
    /// Anything that is not an object, including an absent key or JSON null, yields no user rather
    /// than a user with empty fields.
    /// </summary>
    private static ShiftUser? User(JsonNode? n) => n is JsonObject o
        ? new ShiftUser(Wire.Str(o, "sub") ?? "", Wire.Str(o, "name") ?? "")
        : null;

    /// <summary>
    /// Absent strings become "", except status, which falls back to "open", and priority, which
    /// falls back to "normal". Numbers fall back to 0. BlockedBy and DoneRequires are set only when
    /// their fields are objects.
    /// </summary>
    private static ShiftTask TaskOf(JsonObject t) => new()
    {
        Id = Wire.Str(t, "id") ?? "",
        Title = Wire.Str(t, "title") ?? "",
        Note = Wire.Str(t, "note") ?? "",
        Tags = Wire.StrList(t, "tags"),
        Status = Wire.Str(t, "status") ?? "open",
        Priority = Wire.Str(t, "priority") ?? "normal",
        DueDate = Wire.Str(t, "dueDate") ?? "",
        SortOrder = Wire.IntOr(t, "sortOrder", 0),
        CreatedBy = User(t["createdBy"]),
        CreatedAt = Wire.Str(t, "createdAt") ?? "",
        UpdatedAt = Wire.Str(t, "updatedAt") ?? "",
        DoneBy = User(t["doneBy"]),
        DoneAt = Wire.Str(t, "doneAt") ?? "",
        BlockedBy = t["blockedBy"] is JsonObject bo ? new ShiftBlocker(
            Wire.Str(bo, "kind") ?? "", Wire.Str(bo, "ref") ?? "", Wire.Str(bo, "note") ?? "",
            Wire.Str(bo, "setBy") ?? "", Wire.Str(bo, "setAt") ?? "") : null,
        DependsOn = Wire.StrList(t, "dependsOn"),
        EstimateMinutes = Wire.IntOr(t, "estimateMinutes", 0),
        DoneRequires = t["doneRequires"] is JsonObject dr ? new ShiftDoneRule(
            Wire.Bool(dr, "photo"), Wire.Bool(dr, "note"), Wire.Bool(dr, "subtasks")) : null,
        TemplateId = Wire.Str(t, "templateId") ?? "",
        RescheduleCount = Wire.IntOr(t, "rescheduleCount", 0),
    };

    // --- тела action-запросов ----------------

    public static JsonObject TasksGetBody(string locationId) => new()
    {
        ["action"] = "tasks_get", ["locationId"] = locationId,
    };

    public static JsonObject TaskAddBody(string locationId, string title,
        string? note = null, IReadOnlyList<string>? tags = null, string? status = null,
        string? priority = null, string? dueDate = null)
    {
        // Title is the only field always sent. It is written as given, so trimming and empty
        // checks belong to the caller.
        var task = new JsonObject { ["title"] = title };
        // Add omits blank values: a note of "  " leaves the key out entirely.
        PutOpt(task, "note", note);
        PutTags(task, "tags", tags);
        PutOpt(task, "status", status);
        PutOpt(task, "priority", priority);
        PutOpt(task, "dueDate", dueDate);
        return new()
        {
            ["action"] = "task_add",
            ["locationId"] = locationId,
            ["task"] = task,
        };
    }

    /// <summary>Частичный патч: только заданные поля, null = «не менять».</summary>
    public static JsonObject TaskUpdateBody(string locationId, string taskId,
        string? title = null, string? note = null, IReadOnlyList<string>? tags = null,
        string? status = null, string? priority = null, string? dueDate = null,
        int? sortOrder = null)
    {
        // Unlike add, the patch keeps empty strings. With title null and note "", the patch is
        // {"note":""}: the title is left alone and the note is sent empty.
        var patch = new JsonObject();
        PutStr(patch, "title", title);
        PutStr(patch, "note", note);
        PutTags(patch, "tags", tags);
        PutStr(patch, "status", status);
        PutStr(patch, "priority", priority);
        PutStr(patch, "dueDate", dueDate);
        // Only a null sortOrder is skipped, so 0 is still written.
        if (sortOrder is { } s) patch["sortOrder"] = s;
        return new()
        {
            ["action"] = "task_update",
            ["locationId"] = locationId,
            ["taskId"] = taskId,
            ["patch"] = patch,
        };
    }

    /// <summary>Поставить причину блокировки; kind null — снять.</summary>
    public static JsonObject TaskBlockBody(string locationId, string taskId,
        string? kind = null, string? @ref = null, string? note = null)
    {
        // When kind is null, the request still carries "blocker" with a JSON null value, which is
        // the removal case.
        JsonNode? blocker = null;
        if (kind is not null)
        {
            var b = new JsonObject { ["kind"] = kind };
            PutOpt(b, "ref", @ref);
            PutOpt(b, "note", note);
            blocker = b;
        }
        return new()
        {
            ["action"] = "task_block",
            ["locationId"] = locationId,
            ["taskId"] = taskId,
            ["blocker"] = blocker,
        };
    }

    public static JsonObject TaskDeleteBody(string locationId, string taskId) => new()
    {
        ["action"] = "task_delete", ["locationId"] = locationId, ["taskId"] = taskId,
    };

    public static JsonObject TagsSaveBody(string locationId, IReadOnlyList<ShiftTag> tags)
    {
        // Tags are written in input order.
        var arr = new JsonArray();
        foreach (var t in tags)
        {
            var o = new JsonObject();
            if (!string.IsNullOrWhiteSpace(t.Id)) o["id"] = t.Id; // пустой id → сервер выдаёт новый
            // Name and color are written even when empty. Only the id is conditional.
            o["name"] = t.Name;
            o["color"] = t.Color;
            arr.Add(o);
        }
        return new()
        {
            ["action"] = "tags_save",
            ["locationId"] = locationId,
            ["tags"] = arr,
        };
    }

    private static void PutOpt(JsonObject o, string key, string? value)
    {
        // Null, empty and whitespace-only values all count as absent.
        if (!string.IsNullOrWhiteSpace(value)) o[key] = value;
    }

    private static void PutStr(JsonObject o, string key, string? value)
    {
        // Only null is skipped. An empty string is a real value here.
        if (value is not null) o[key] = value;
    }

    private static void PutTags(JsonObject o, string key, IReadOnlyList<string>? value)
    {
        // An empty list is written as [], so only null leaves the key out.
        if (value is not null) o[key] = Wire.StrArr(value);
    }
}
