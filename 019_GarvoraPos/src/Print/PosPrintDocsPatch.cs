/*
 * Edits the printDocs section of a file object without touching the input. Each public method
 * checks its id, copies the section, builds a new subtree and writes it at a path with SetIn.
 * WithSection then returns a cloned file that holds the edited section. Patch merges into or
 * removes one kind under the global, workspace or device docs layer, while PutImage and SetPaper
 * store sanitized image or paper JSON at fixed paths. Objects left empty are pruned along with
 * their emptied ancestors.
 */
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Garvora.Pos.Print;

/// <summary>Локальная правка printDocs (Garvora.Pos.PosPrintDocsPatch). null к слоям — убрать; копии
/// редактора сливаются «ячейка за ячейкой» (replace-whole для printer/auto и docs).</summary>
public sealed class PrintDocsPatchException : Exception
{
    public PrintDocsPatchException(string message) : base(message) { }
}

public static class PosPrintDocsPatch
{
    // Параллель slotMerge('replace'): эти ключи и уровня printDocs кладём целиком.
    private static readonly HashSet<string> ReplaceWhole = new(StringComparer.Ordinal)
    {
        "printer", "auto",
    };

    private static JsonObject Clone(JsonObject o) => (JsonObject)o.DeepClone();

    /// <summary>
    /// Builds a new object from a copy of base (empty if base is not an object). Null values remove
    /// keys, and objects named in the outer replace set are rebuilt from the patch alone. Other
    /// objects merge recursively, except "printer" and "auto", which are copied as they are, as are
    /// scalars and arrays. Example: base {a:1,b:{c:2}} with patch {a:null,b:{d:3}} gives
    /// {b:{c:2,d:3}}.
    /// </summary>
    private static JsonObject MergeRaw(JsonNode? @base, JsonObject patch, bool inSheet = false)
    {
        var result = @base is JsonObject bo ? Clone(bo) : [];
        foreach (var (k, node) in patch)
        {
            if (node is null)
            {
                result.Remove(k);
                continue;
            }
            if (node is JsonObject po
                && (inSheet ? PosPrintDocsSheet.ReplaceWholeInSheet : PosPrintDocsV2.ReplaceWhole).Contains(k))
            {
                // With no base, the merge only strips nulls from the patch; an empty result drops
                // the key.
                var whole = MergeRaw(null, po); // очистить null/undefined
                if (whole.Count > 0) result[k] = whole; else result.Remove(k);
            }
            else if (node is JsonObject po2 && !ReplaceWhole.Contains(k))
            {
                // The sheet replace set applies only to direct children of the first "sheet"
                // object; deeper calls pass false again.
                var merged = MergeRaw(result[k], po2, k == "sheet" && !inSheet);
                if (merged.Count > 0) result[k] = merged; else result.Remove(k);
            }
            else
            {
                result[k] = node.DeepClone();
            }
        }
        return result;
    }

    private static string[] LevelPath(PrintDocLevel level, string? workspaceId, string? deviceId)
    {
        // Global maps to ["docs"], and the other levels to ["byWorkspace"|"byDevice", id, "docs"].
        if (level == PrintDocLevel.Global) return ["docs"];
        var id = level == PrintDocLevel.Workspace ? workspaceId : deviceId;
        // A missing id or one that fails KeyRx is rejected before any path is built.
        if (id is null || !PosPrintDocs.KeyRx().IsMatch(id))
            throw new PrintDocsPatchException($"printDocs: уровню {PrintDocLevels.Wire(level)} нужен id");
        return [level == PrintDocLevel.Workspace ? "byWorkspace" : "byDevice", id, "docs"];
    }

    /// <summary>Кладёт value по пути (term-листья: печатчики и debug/sheet.preview) или убирает; пустые
    /// предки убираются — как lodash set/unset чекера.</summary>
    private static void SetIn(JsonObject root, ReadOnlySpan<string> path, JsonObject? value)
    {
        var k = path[0];
        if (path.Length == 1)
        {
            // An empty or null value deletes the leaf rather than storing {}.
            if (value is { Count: > 0 }) root[k] = value;
            else root.Remove(k);
            return;
        }
        // A missing or non-object child is replaced by a fresh empty object, which is attached
        // only if it ends up non-empty.
        var child = root[k] as JsonObject ?? [];
        SetIn(child, path[1..], value);
        // Removing the last kind under byDevice/x/docs empties and removes docs, then x, then
        // byDevice.
        if (child.Count > 0) { if (!ReferenceEquals(root[k], child)) root[k] = child; }
        else root.Remove(k);
    }

    /// <summary>Копия секции printDocs файла (или пустая); вызывающий правит и кладёт через WithSection.</summary>
    private static JsonObject SectionOf(JsonObject file)
        => file["printDocs"] is JsonObject s ? Clone(s) : [];

    private static JsonObject WithSection(JsonObject file, JsonObject section, JsonNode? prevV)
    {
        // A numeric "v" from the original section is kept; anything else becomes 1.
        section["v"] = prevV is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.DeepClone() : 1;
        var f = Clone(file);
        f["printDocs"] = section;
        return f;
    }

    /// <summary>Слить JSON-печатчик или печать по ключу в файл костей; null — убрать этот слой.</summary>
    public static JsonObject Patch(
        JsonObject file,
        PrintDocLevel level,
        string kind,
        JsonObject? patch,
        string? workspaceId = null,
        string? deviceId = null)
    {
        if (!PosPrintDocs.KindRx().IsMatch(kind))
            throw new PrintDocsPatchException($"printDocs: негодный kind {kind}");
        string[] path = [.. LevelPath(level, workspaceId, deviceId), kind];
        var prevV = (file["printDocs"] as JsonObject)?["v"];
        var section = SectionOf(file);
        JsonNode? before = section;
        // before becomes null as soon as a segment is missing or not an object, so the merge
        // starts from empty.
        foreach (var segment in path)
            before = (before as JsonObject)?[segment];
        // A null patch yields null, and SetIn then deletes the whole kind layer.
        var after = patch is null ? null : MergeRaw(before, patch);
        SetIn(section, path, after);
        return WithSection(file, section, prevV);
    }

    /// <summary>Положить своё фото под идентификатором (качество санитирует патч) или убрать его.</summary>
    public static JsonObject PutImage(JsonObject file, string id, PrintDocImage? image)
    {
        if (!PosPrintDocs.ImageIdRx().IsMatch(id))
            throw new PrintDocsPatchException($"printDocs: негодный id картинки {id}");
        var prevV = (file["printDocs"] as JsonObject)?["v"];
        var section = SectionOf(file);
        var images = section["images"] is JsonObject io ? (JsonObject)io.DeepClone() : [];
        if (image is not null)
        {
            var fixd = PosPrintDocs.SanitizeImage(image.ToJson())
                       ?? throw new PrintDocsPatchException("printDocs: картинка вне пределов");
            // The limit counts only new ids, so replacing an existing image is allowed at the
            // limit.
            if (!images.ContainsKey(id) && images.Count >= PosPrintDocCatalog.Current.Limits.Images)
                throw new PrintDocsPatchException("printDocs: картинок больше предела");
            images[id] = fixd.ToJson();
        }
        else
        {
            images.Remove(id);
        }
        // An empty images map is removed from the section.
        SetIn(section, ["images"], images);
        return WithSection(file, section, prevV);
    }

    /// <summary>Положить бумагу кассы (null - убрать слой).</summary>
    public static JsonObject SetPaper(JsonObject file, string deviceId, PrintDocsPaper? paper)
    {
        if (!PosPrintDocs.KeyRx().IsMatch(deviceId))
            throw new PrintDocsPatchException("printDocs: негодный id кассы");
        var prevV = (file["printDocs"] as JsonObject)?["v"];
        var section = SectionOf(file);
        // A null paper, or a null result from SanitizePaper, removes the device's paper key.
        var clean = paper is null ? null : PosPrintDocs.SanitizePaper(paper.ToJson());
        SetIn(section, ["byDevice", deviceId, "paper"], clean?.ToJson());
        return WithSection(file, section, prevV);
    }
}
