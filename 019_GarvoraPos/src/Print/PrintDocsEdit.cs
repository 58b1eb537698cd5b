/*
 * Models single edits to the "printDocs" section of a JSON file as immutable records, each able to
 * apply itself and write itself back to JSON. Of reads a node's "op" value and builds one of four
 * edits: a document patch, a label patch, an image replacement or a device paper setting. It
 * returns null when a required field is missing or unreadable. Apply hands the work to the patch
 * helpers and signals bad input by throwing PrintDocsPatchException, which IsValid turns into a
 * yes/no answer.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>Одно действие со state.printDocs — чистая дата. Свои поля печати (image/paper)
/// вычищаются до известного набора.</summary>
public abstract record PrintDocsEdit
{
    /// <summary>Применить к файлу; ошибка через <see cref="PrintDocsPatchException"/>.</summary>
    public abstract JsonObject Apply(JsonObject file);

    /// <summary>
    /// Writes the same keys that Of reads, so an edit can be sent as JSON and parsed back.
    /// </summary>
    public abstract JsonObject ToJson();

    /// <summary>Собрано из узла: кривой op, не тот уровень, битый id — null. Незнакомый
    /// ключ лишний — выкидывается.</summary>
    public static PrintDocsEdit? Of(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // A missing or unknown op falls through to default and yields null, not an exception.
        switch (PosPrintDocs.StrOf(o["op"]))
        {
            case "doc":
                {
                    // Level and kind are both required; workspaceId and deviceId stay optional
                    // here and are checked only when the edit is applied. The patch is deep-cloned
                    // so the edit owns its own nodes and does not share them with the source tree.
                    if (PrintDocLevels.Of(PosPrintDocs.StrOf(o["level"])) is not { } l
                        || PosPrintDocs.StrOf(o["kind"]) is not { } k) return null;
                    return new Doc(l, k,
                        o["patch"] is JsonObject p ? (JsonObject)p.DeepClone() : null,
                        PosPrintDocs.StrOf(o["workspaceId"]), PosPrintDocs.StrOf(o["deviceId"]));
                }
            case "label":
                {
                    if (PrintDocLevels.Of(PosPrintDocs.StrOf(o["level"])) is not { } l
                        || PosPrintDocs.StrOf(o["kind"]) is not { } k) return null;
                    return new Label(l, k,
                        o["patch"] is JsonObject p ? (JsonObject)p.DeepClone() : null,
                        PosPrintDocs.StrOf(o["workspaceId"]), PosPrintDocs.StrOf(o["deviceId"]));
                }
            case "image":
                // Image needs an id; its value is passed through SanitizeImage, which trims it to
                // the known fields.
                if (PosPrintDocs.StrOf(o["id"]) is not { } id) return null;
                return new Image(id, PosPrintDocs.SanitizeImage(o["image"]));
            case "paper":
                // Paper is keyed by deviceId and its value is passed through SanitizePaper.
                if (PosPrintDocs.StrOf(o["deviceId"]) is not { } d) return null;
                return new Paper(d, PosPrintDocs.SanitizePaper(o["paper"]));
            default:
                return null;
        }
    }

    /// <summary>Правка документа.</summary>
    public sealed record Doc(PrintDocLevel Level, string Kind, JsonObject? Patch,
        string? WorkspaceId = null, string? DeviceId = null) : PrintDocsEdit
    {
        /// <summary>
        /// Everything is forwarded to PosPrintDocsPatch.Patch unchanged, including a null Patch.
        /// </summary>
        public override JsonObject Apply(JsonObject file)
            => PosPrintDocsPatch.Patch(file, Level, Kind, Patch, WorkspaceId, DeviceId);

        public override JsonObject ToJson()
        {
            JsonObject o = new()
            {
                ["op"] = "doc",
                ["level"] = PrintDocLevels.Wire(Level),
                ["kind"] = Kind,
                ["patch"] = Patch?.DeepClone()
            };
            // Workspace and device ids are written only when set.
            if (WorkspaceId != null) o["workspaceId"] = WorkspaceId;
            if (DeviceId != null) o["deviceId"] = DeviceId;
            return o;
        }
    }

    public sealed record Label(PrintDocLevel Level, string Kind, JsonObject? Patch,
        string? WorkspaceId = null, string? DeviceId = null) : PrintDocsEdit
    {
        public override JsonObject Apply(JsonObject file)
        {
            // Accepts an id only if it is non-null and matches KeyRx; otherwise throws, so a bad
            // id fails validation.
            string? Id(string? v)
                => v == null || !PosPrintDocs.KeyRx().IsMatch(v)
                    ? throw new PrintDocsPatchException("printDocs: негодный id уровня")
                    : v;
            // Kind must be one that PosPrintDocsLabel.Doc recognises; this check runs before any
            // lookup.
            if (PosPrintDocsLabel.Doc(Kind) == null)
                throw new PrintDocsPatchException("printDocs: не этикетка " + Kind);
            // Workspace and Device levels each need their own id, while any other level uses a
            // null id.
            string? id = Level switch
            {
                PrintDocLevel.Workspace => Id(WorkspaceId),
                PrintDocLevel.Device => Id(DeviceId),
                _ => null
            };
            JsonObject? body = Patch;
            // A null Patch means reset. The code finds docs[Kind] at the matching level and turns
            // every existing key into a null entry. For example, a list {"a":…,"b":…} becomes the
            // patch {"a":null,"b":null}.
            if (body == null)
            {
                // пусто — «сбросить»: удалить ровно список этого станка.
                JsonNode? scope = file["printDocs"];
                JsonObject? lvl = Level switch
                {
                    PrintDocLevel.Workspace => ((scope as JsonObject)?["byWorkspace"] as JsonObject)?[id!] as JsonObject,
                        PrintDocLevel.Device => ((scope as JsonObject)?["byDevice"] as JsonObject)?[id!] as JsonObject,
                        _ => scope as JsonObject
                    };
                JsonObject? list = (lvl?["docs"] as JsonObject)?[Kind] as JsonObject;
                // If nothing is stored there, the file is returned as is and no patch is applied.
                if (list == null) return file; // уже сброшено
                body = [];
                foreach (var (k, _) in list) body[k] = null;
            }
            return PosPrintDocsLabel.Patch(file, Level, id, Kind, body);
        }

        public override JsonObject ToJson()
        {
            JsonObject o = new()
            {
                ["op"] = "label",
                ["level"] = PrintDocLevels.Wire(Level),
                ["kind"] = Kind,
                ["patch"] = Patch?.DeepClone()
            };
            if (WorkspaceId != null) o["workspaceId"] = WorkspaceId;
            if (DeviceId != null) o["deviceId"] = DeviceId;
            return o;
        }
    }

    /// <summary>Фотка — замена записи.</summary>
    public sealed record Image(string Id, PrintDocImage Value) : PrintDocsEdit
    {
        /// <summary>
        /// The image entry under Id is replaced through PutImage.
        /// </summary>
        public override JsonObject Apply(JsonObject file) => PosPrintDocsPatch.PutImage(file, Id, Value);

        public override JsonObject ToJson() => new()
        {
            ["op"] = "image",
            ["id"] = Id,
            ["image"] = Value?.ToJson()
        };
    }

    /// <summary>Бумага станка.</summary>
    public sealed record Paper(string DeviceId, PrintDocsPaper Value) : PrintDocsEdit
    {
        /// <summary>
        /// Sets the paper for DeviceId through SetPaper.
        /// </summary>
        public override JsonObject Apply(JsonObject file) => PosPrintDocsPatch.SetPaper(file, DeviceId, Value);

        public override JsonObject ToJson() => new()
        {
            ["op"] = "paper",
            ["deviceId"] = DeviceId,
            ["paper"] = Value?.ToJson()
        };
    }

    /// <summary>Проходит ли правка на чистой (пустой) копии.</summary>
    public bool IsValid()
    {
        // Only PrintDocsPatchException counts as invalid; any other exception propagates. On an
        // empty file a reset Label returns early, so in that case only its id and kind are
        // checked.
        try { Apply([]); return true; } catch (PrintDocsPatchException) { return false; }
    }
}
