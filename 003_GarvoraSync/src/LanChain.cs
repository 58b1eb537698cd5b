using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Credentials that ride only with an entry that can use them.
/// </summary>
public sealed record LanChain(string Root, string Issuance = "", string Child = "")
{
    public JsonObject ToJson()
    {
        // Root is always written; empty issuance or child is omitted, so FromJson reads them back
        // as empty strings.
        var j = new JsonObject { ["root"] = Root };
        if (Issuance.Length > 0) j["issuance"] = Issuance;
        if (Child.Length > 0) j["child"] = Child;
        return j;
    }

    /// <summary>Null for absent or malformed: a bad row degrades, it does
    /// not throw in the middle of a send.</summary>
    public static LanChain? FromJson(JsonObject? o)
    {
        // A missing object or missing root yields null rather than a chain with an empty root.
        var root = o is null ? null : JsonText.Str(o, "root");
        if (root is null) return null;
        return new LanChain(root, JsonText.Str(o!, "issuance") ?? "",
                            JsonText.Str(o!, "child") ?? "");
    }
}
