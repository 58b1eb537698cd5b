using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>
///   Writes member values into a settings file's text without re-serialising
///   the whole document: the text is spliced, and every byte outside a written
///   member's value is carried over byte-for-byte. A key not yet present is
///   appended at the object's top level.
/// </summary>
public static class PosPrintDocsText
{
    private static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>A value as compact JSON with relaxed escaping; <c>null</c> for a missing value.</summary>
    public static string Encode(JsonNode? value) => value == null ? "null" : value.ToJsonString(Out);

    /// <summary>
    /// Returns null when the text cannot be scanned as an object. Otherwise every member named in
    /// values gets its new encoded value, and the surrounding bytes are kept. A key that appears
    /// twice in the text has both values replaced.
    /// </summary>
    public static string? Splice(string text, IReadOnlyList<KeyValuePair<string, JsonNode?>> values)
    {
        var scan = Members(text);
        if (scan == null)
        {
            return null;
        }
        var (top, insertAt) = scan.Value;
        var sb = new StringBuilder(text);
        var have = new HashSet<string>(top.Select(m => m.Key), StringComparer.Ordinal);
        var extra = values.Where(kv => !have.Contains(kv.Key)).ToList();
        // Missing keys go in just before the closing brace. That position lies after every member
        // value, so this insertion leaves the recorded offsets valid.
        if (extra.Count > 0)
        {
            var joined = string.Join(",", extra.Select(kv => Encode(JsonValue.Create(kv.Key)) + ":" + Encode(kv.Value)));
            // An empty object takes no leading comma; for example "{}" becomes
            // {"printDocs":…,"updatedAt":…}.
            sb.Insert(insertAt, top.Count == 0 ? joined : "," + joined);
        }
        // ToDictionary throws on a duplicate key in values.
        var map = values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // Replacing from the last member backwards keeps each earlier member's Start and End valid
        // after the lengths change.
        foreach (var (key, start, end) in top.OrderByDescending(m => m.Start))
        {
            if (map.TryGetValue(key, out var v))
            {
                sb.Remove(start, end - start).Insert(start, Encode(v));
            }
        }
        return sb.ToString();
    }

    /// <summary>The top-level members with each value's extent (UTF-16 offsets), and the position of the
    ///   closing brace. <see langword="null"/> when the text is not an object, or ill-formed enough that a member
    ///   cannot be read.</summary>
    private static (List<Member> Members, int InsertAt)? Members(string t)
    {
        var b = new List<Member>();
        int i = 0;

        // RFC 7159 §2 whitespace plus U+FEFF; 0x0B and 0x0C are not whitespace here.
        void Ws() { while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\n' || t[i] == '\r' || t[i] == '\uFEFF')) i++; }

        // Skips a string token; a key's text is decoded by JsonNode below.
        bool SkipString()
        {
            if (i >= t.Length || t[i] != '"') return false;
            i++;
            while (i < t.Length)
            {
                // Jumping over the escaped character keeps \" from ending the string. A trailing
                // backslash ends the loop, and the scan fails.
                if (t[i] == '\\') { i += 2; continue; }
                if (t[i] == '"') { i++; return true; }
                i++;
            }
            return false;
        }

        bool SkipValue()
        {
            if (i >= t.Length) return false;
            if (t[i] == '"') return SkipString();
            if (t[i] == '[' || t[i] == '{')
            {
                int depth = 0;
                while (i < t.Length)
                {
                    // Strings are skipped whole so brackets inside them do not change the depth.
                    // Bracket kinds are counted together, not matched.
                    if (t[i] == '"') { if (!SkipString()) return false; continue; }
                    if (t[i] == '[' || t[i] == '{') depth++;
                    else if (t[i] == ']' || t[i] == '}')
                    {
                        depth--;
                        if (depth == 0) { i++; return true; }
                    }
                    i++;
                }
                return false;
            }
            // Numbers, true, false and null are taken up to the next delimiter or whitespace
            // without checking them. An empty token fails.
            int st = i;
            while (i < t.Length && t[i] != ',' && t[i] != ']' && t[i] != '}' && t[i] != ' ' && t[i] != '\t' && t[i] != '\n' && t[i] != '\r') i++;
            return i > st;
        }

        Ws();
        if (i >= t.Length || t[i] != '{') return null;
        i++;
        Ws();

        if (i < t.Length && t[i] == '}') return (b, i);

        while (true)
        {
            Ws();
            int key = i;
            if (!SkipString()) return null;
            string k;
            // The key is decoded so that an escaped spelling compares equal to a plain one. Bad
            // escapes make the whole scan fail.
            try { k = JsonNode.Parse(t[key..i])!.GetValue<string>(); } catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
            Ws();
            if (i >= t.Length || t[i] != ':') return null;
            i++;
            Ws();
            int vs = i;
            if (!SkipValue()) return null;
            b.Add(new Member(k, vs, i));

            Ws();
            if (i >= t.Length) return null;
            if (t[i] == ',') { i++; continue; }
            // InsertAt is the index of the closing brace. Text after it is not examined.
            if (t[i] == '}') return (b, i);
            return null;
        }
    }

    private readonly record struct Member(string Key, int Start, int End);
}
