using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Keypad;

/// <summary>
/// POS-side keypad vocabulary, the `.json` file codec and the helpers the hotkey
/// hook, the settings editor and the replay worker share - pure, no I/O.
/// </summary>
public abstract record KeypadTrigger;

/// <summary>
/// A physical key: `code` is the DOM `KeyboardEvent.code` (layout-independent
/// key id, e.g. `KeyK`, `Digit1`), the four flags the modifiers held with it.
/// </summary>
public sealed record KeypadKey(string Code, bool Ctrl = false, bool Alt = false, bool Shift = false, bool Meta = false)
        : KeypadTrigger
{
        public override string ToString() => PosKeypad.Label(this);
}

/// <summary>A macro trigger identified by its text.</summary>
public sealed record KeypadMacro(string Text) : KeypadTrigger
{
        public override string ToString() => PosKeypad.Label(this);
}

/// <summary>
/// One bindable action. `Arg` is the kind of argument the binding carries in
/// `ActionArg`; `OnPc` false means the binding is kept but never run here.
/// </summary>
public sealed record KeypadAction(string Id, KeypadArg Arg, bool OnPc);

/// <summary>The kind of argument an action's binding carries in `ActionArg`.</summary>
public enum KeypadArg { None, Dish, Category, Percent }

/// <summary>One row of the bindings file: a trigger bound to an action.</summary>
public sealed record KeypadBinding(string Id, KeypadTrigger Trigger, string ActionId, string? ActionArg = null);

public static class PosKeypad
{
        /// <summary>Burst window: the longest gap between two keys of one burst.</summary>
        public const int BurstMaxIntervalMs = 50;

        /// <summary>Quiet time after which a burst counts as finished.</summary>
        public const int BurstSettleMs = 400;

        /// <summary>Manual-capture budget.</summary>
        public const int CaptureTimeoutMs = 6000;

        public const string FileKind = "pos-keypad-bindings";
        public const string FileName = "keypad-bindings.json";

        /// <summary>The vocabulary, in picker-display order; `OnPc` false is kept-not-run.</summary>
        public static IReadOnlyList<KeypadAction> Actions { get; } =
        [
                new("dish.add", KeypadArg.Dish, true),
                new("search.focus", KeypadArg.None, true),
                new("search.clear", KeypadArg.None, true),
                new("category.select", KeypadArg.Category, true),
                new("payment.open", KeypadArg.None, true),
                new("order.save", KeypadArg.None, true),
                new("order.cancel", KeypadArg.None, true),
                new("discount.apply", KeypadArg.Percent, true),
                new("drawer.open", KeypadArg.None, true),
                new("operator.switch", KeypadArg.None, true),
                new("settings.appearance", KeypadArg.None, false),
                new("settings.hardware", KeypadArg.None, true)
        ];

        /// <summary>
        /// Built once from Actions. ToDictionary throws on a repeated Id, so a duplicate in the
        /// list fails type initialisation. Lookups are ordinal, so case must match exactly.
        /// </summary>
        private static readonly Dictionary<string, KeypadAction> ById = Actions.ToDictionary(
                a => a.Id, StringComparer.Ordinal);

        /// <summary>
        /// A null id returns null here instead of reaching TryGetValue, which would throw on it.
        /// </summary>
        public static KeypadAction? Action(string id) => id is not null && ById.TryGetValue(id, out var a) ? a : null;

        /// <summary>
        /// `OnPc` action and, for an arg action, a non-empty `ActionArg`. A
        /// hand-edited file can omit both; such a binding is kept (it round-trips)
        /// but never run.
        /// </summary>
        public static bool Runs(KeypadBinding b)
        {
                var a = Action(b.ActionId);
                // An unknown ActionId gives null and never runs. Example: discount.apply with
                // ActionArg "" is kept but not run.
                return a is { OnPc: true }
                        && (a.Arg == KeypadArg.None || !string.IsNullOrEmpty(b.ActionArg));
        }

        /// <summary>
        /// Display form of a key code - cosmetic only, not a canonicaliser: a
        /// hand-typed lowercase `code` is stored as typed and still won't match.
        /// </summary>
        public static string PrettyCode(string code)
        {
                // Only "Key" plus one uppercase ASCII letter is shortened. "Keya" or "KeyAB" fall
                // through and print verbatim.
                if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal))
                {
                        char c = code[3];
                        if (c is >= 'A' and <= 'Z') return code[3..];        // KeyA -> A
                }

                if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal)
                        && char.IsAsciiDigit(code[5]))
                        return code[5..];                                  // Digit1 -> 1

                if (code.Length == 7 && code.StartsWith("Numpad", StringComparison.Ordinal)
                        && char.IsAsciiDigit(code[6]))
                        return "Num " + code[6..];                         // Numpad1 -> Num 1

                return code;                                               // F5, Space, ... verbatim
        }

        /// <summary>Chord label, fixed order Ctrl > Alt > Shift > Meta > key.</summary>
        public static string Label(KeypadTrigger t)
        {
                // Anything not a macro is cast to KeypadKey, so any other KeypadTrigger subtype
                // throws InvalidCastException here.
                if (t is KeypadMacro m) return "Macro: " + m.Text;
                var k = (KeypadKey)t;
                var parts = new List<string>(5);
                if (k.Ctrl) parts.Add("Ctrl");
                if (k.Alt) parts.Add("Alt");
                if (k.Shift) parts.Add("Shift");
                if (k.Meta) parts.Add("Meta");
                // The key always comes last. Example: Ctrl and Shift with Digit1 gives
                // "Ctrl+Shift+1".
                parts.Add(PrettyCode(k.Code));
                return string.Join("+", parts);
        }

        /// <summary>Exact-equal collision test: modifier set and code together; macro text verbatim.</summary>
        public static bool Same(KeypadTrigger a, KeypadTrigger b) => a is KeypadKey ka && b is KeypadKey kb
                ? ka == kb
                : a is KeypadMacro ma && b is KeypadMacro mb && ma.Text == mb.Text;

        /// <summary>The first binding with another id and the same trigger, else null.</summary>
        public static KeypadBinding? Taken(IEnumerable<KeypadBinding> bindings, KeypadTrigger t,
                string? exceptId = null)
                => bindings.FirstOrDefault(b => b.Id != exceptId && Same(b.Trigger, t));

        /// <summary>
        /// Add-or-replace by id: a re-bind supersedes any colliding entry, fresh
        /// wins.
        /// </summary>
        public static IReadOnlyList<KeypadBinding> Put(IReadOnlyList<KeypadBinding> bindings, KeypadBinding b)
        {
                // Keeps the entry with b's id whatever its trigger, and drops every other entry on
                // b's trigger. Example: [a Ctrl+K, c F5] put c as Ctrl+K gives [c Ctrl+K], and a
                // is gone.
                var next = bindings.Where(x => x.Id == b.Id || !Same(x.Trigger, b.Trigger)).ToList();
                var i = next.FindIndex(x => x.Id == b.Id);
                // An existing id keeps its position in the list. A new id goes to the end.
                if (i >= 0) next[i] = b; else next.Add(b);
                return next;
        }

        /// <summary>`k` + base36 epoch-ms + 5 random base36; `nowMs` and `rnd` injectable for tests.</summary>
        public static string NewId(long? nowMs = null, Random? rnd = null)
        {
                var r = rnd ?? Random.Shared;

                // Five independent draws from 36 symbols give 36^5, about 60.5 million, tails per
                // millisecond.
                var tail = string.Concat(Enumerable.Range(0, 5)
                        .Select(_ => Base36Digits[r.Next(36)]));

                // Example: nowMs 1295 with tail "abcde" gives "kzzabcde". The timestamp part has
                // no fixed width.
                return $"k{Base36(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())}{tail}";
        }

        private static string Base36(long v)
        {
                // Zero or a negative time collapses to "0", so such ids differ only in their
                // random tail.
                if (v <= 0) return "0";
                var sb = new StringBuilder();

                // Digits come out least significant first, hence the insert at the front. Example:
                // 1296 gives "100".
                for (; v > 0; v /= 36)
                        sb.Insert(0, Base36Digits[(int)(v % 36)]);

                return sb.ToString();
        }

        /// <summary>
        /// JS truthiness for a trigger flag, so a hand-edited `1` reads as set;
        /// NaN reads as false.
        /// </summary>
        private static bool Truthy(JsonNode? n) => n switch
        {
                null => false,
                JsonValue v => v.GetValueKind() switch
                {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => v.TryGetValue(out double d) && d != 0 && !double.IsNaN(d),
                        JsonValueKind.String => v.GetValue<string>().Length > 0,
                        JsonValueKind.Null => false,
                        _ => true
                },

                _ => true
        };

        /// <summary>The string value of a JSON string node, else null.</summary>
        private static string? Str(JsonNode? n)
                => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

        /// <summary>The trigger sanitiser alone, per-field, lenient.</summary>
        public static KeypadTrigger? ReadTrigger(JsonNode? raw)
        {
                // Arrays, strings, numbers and null are never triggers.
                if (raw is not JsonObject t) return null;
                string? kind = Str(t["kind"]);

                // Kind and code must be JSON strings, so a numeric or empty code rejects the
                // trigger. Absent flags read as false.
                if (kind == "key" && Str(t["code"]) is string code && code.Length > 0)
                        return new KeypadKey(code, Truthy(t["ctrlKey"]), Truthy(t["altKey"]),
                                Truthy(t["shiftKey"]), Truthy(t["metaKey"]));

                // An empty or non-string text is rejected. Any other text is taken as is,
                // whitespace included.
                if (kind == "macro" && Str(t["text"]) is string text && text.Length > 0)
                        return new KeypadMacro(text);

                return null;
        }

        /// <summary>
        /// The whole-artefact restore path: a non-array root is an empty set,
        /// entries with no valid trigger or an unknown action are dropped, and a
        /// missing or empty Id is synthesised.
        /// </summary>
        public static IReadOnlyList<KeypadBinding> Sanitize(JsonNode? raw, Func<string>? newId = null)
        {
                // An object or null root is an empty set, not an error.
                if (raw is not JsonArray arr) return [];
                // The default generator is called only for entries whose id is missing, non-string
                // or empty.
                var synth = newId ?? (() => NewId());
                var out_ = new List<KeypadBinding>();

                foreach (JsonNode? n in arr)
                {
                        // Non-object entries are skipped silently, and so are entries whose
                        // trigger fails ReadTrigger.
                        if (n is not JsonObject o) continue;
                        if (ReadTrigger(o["trigger"]) is not KeypadTrigger trigger) continue;
                        string? aid = Str(o["actionId"]);

                        // Only ids from Actions survive. An action with OnPc false is still kept
                        // here, and Runs excludes it later.
                        if (aid is null || Action(aid) is null) continue;

                        // A non-string or empty id gets a fresh one.
                        string id = Str(o["id"]) is string s && s.Length > 0 ? s : synth();

                        // Duplicate ids and repeated triggers are both kept, since only Put
                        // resolves collisions. A non-string actionArg becomes null.
                        out_.Add(new KeypadBinding(id, trigger, aid, Str(o["actionArg"])));
                }

                return out_;
        }

        /// <summary>JSON text in, list out; accepts a bare array or an object with `bindings`.</summary>
        public static IReadOnlyList<KeypadBinding> Parse(string text, Func<string>? newId = null)
        {
                // Malformed text throws JsonException here, which PosKeypadStore.Load catches. The
                // text "null" yields a null root and so an empty set.
                JsonNode? root = JsonNode.Parse(text);
                // An object without a bindings array, or any other root kind, ends as an empty set
                // in Sanitize.
                return Sanitize(root is JsonArray ? root : (root as JsonObject)?["bindings"], newId);
        }

        /// <summary>Serialiser twin of ReadTrigger: `text` left as authored, flags emitted only when set.</summary>
        public static JsonObject WriteTrigger(KeypadTrigger t)
        {
                if (t is KeypadMacro m)
                        return new JsonObject { ["kind"] = "macro", ["text"] = m.Text };

                var k = (KeypadKey)t;
                var o = new JsonObject { ["kind"] = "key", ["code"] = k.Code };

                // Only true flags are written. ReadTrigger reads an absent flag as false, so the
                // pair round-trips.
                if (k.Ctrl) o["ctrlKey"] = true;
                if (k.Alt) o["altKey"] = true;
                if (k.Shift) o["shiftKey"] = true;
                if (k.Meta) o["metaKey"] = true;

                return o;
        }

        /// <summary>
        /// The durable file image: version, kind, export time and the bindings,
        /// with `Id` written verbatim and `actionArg` only when present.
        /// </summary>
        public static string ToFile(IEnumerable<KeypadBinding> bindings, DateTimeOffset exportedAt)
        {
                var arr = new JsonArray();

                foreach (var b in bindings)
                {
                        var o = new JsonObject
                        {
                                ["id"] = b.Id,
                                ["trigger"] = WriteTrigger(b.Trigger),
                                ["actionId"] = b.ActionId
                        };

                        // A null ActionArg is omitted, but an empty string is written and reads
                        // back as an empty string.
                        if (b.ActionArg is not null) o["actionArg"] = b.ActionArg;
                        arr.Add(o);
                }

                var root = new JsonObject
                {
                        ["version"] = 1,
                        ["kind"] = FileKind,
                        ["exportedAt"] = exportedAt.UtcDateTime.ToString(
                                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                        ["bindings"] = arr
                };

                return root.ToJsonString(new JsonSerializerOptions
                {
                        WriteIndented = true,
                        IndentSize = 2,
                        // Keep non-ASCII and HTML-sensitive characters unescaped.
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
        }

        /// <summary>
        /// The date is UTC, so an export made near local midnight can carry the neighbouring day's
        /// date.
        /// </summary>
        public static string ExportFileName(DateTimeOffset at)
                => $"{FileKind}-{at.UtcDateTime:yyyy-MM-dd}.json";

        /// <summary>
        /// Lowercase alphabet. A symbol's position is its digit value, shared by Base36 and the
        /// random tail.
        /// </summary>
        private const string Base36Digits = "0123456789abcdefghijklmnopqrstuvwxyz";
}
