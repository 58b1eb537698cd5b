using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill
{
    /// <summary>
    /// Pure policy for named printer groups (ISiteSettings.appearance.printerGroups) and the per-device
    /// print-target preference, plus the precheck printer choices and the readers for the cloud and LAN
    /// printer listings. No relay or UI.
    /// </summary>
    public static class PrinterGroups
    {
        public const int GroupsMax = 12;
        public const int GroupSizeMax = 12;

        // ---- Sanitation --------------------------------------------------------

        private static string Str(JsonNode n, int max)
        {
            // Non-string values, including numbers and nulls, read as an empty string, so callers
            // only need to test the length. The value is trimmed before capping, e.g. 130
            // characters with max 120 keep the first 120.
            if (!(n is JsonValue v) || v.GetValueKind() != JsonValueKind.String) return "";
            var s = v.GetValue<string>().Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Optional fields are stored as null rather than an empty string.
        /// </summary>
        private static string NonEmpty(string s) => s.Length > 0 ? s : null;

        /// <summary>Syntactic sanitation only — no schema dependency. Eligibility (disabled/offline) is
        /// resolved at routing time.</summary>
        public static PrinterTarget SanitizeTarget(JsonNode raw)
        {
            if (!(raw is JsonObject o)) return null;
            var deviceId = Str(o["deviceId"], 120);
            // A target needs a device id; without one the whole entry is dropped.
            if (deviceId.Length == 0) return null;
            return new PrinterTarget(deviceId, NonEmpty(Str(o["bridgeId"], 120)), NonEmpty(Str(o["name"], 80)));
        }

        /// <summary>Same device, and the same bridge whenever both carry one. This is the single "same printer"
        /// test. Never use <c>Target ==</c>.</summary>
        public static bool SamePrinter(PrinterTarget a, PrinterTarget b)
        {
            if (a == null || b == null || a.DeviceId != b.DeviceId) return false;
            // A missing bridge on either side matches any bridge, so a target saved without a
            // bridge still matches the live listing. This test is not transitive.
            return string.IsNullOrEmpty(a.BridgeId) || string.IsNullOrEmpty(b.BridgeId) || a.BridgeId == b.BridgeId;
        }

        /// <summary><c>pg_</c> + lowercase base-36 time + the first 4 hex chars of a new guid — shorter settings JSON and
        /// differently shaped from UUIDs.</summary>
        public static string NewGroupId() =>
            "pg_" + Base36(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + Guid.NewGuid().ToString("N").Substring(0, 4);

        private static string Base36(long n)
        {
            // Zero and negative input both give "0".
            if (n <= 0) return "0";
            const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
            var sb = new StringBuilder();
            while (n > 0)
            {
                // Digits are inserted at the front, so the most significant digit comes first;
                // e.g. 71 = 1·36 + 35 gives "1z".
                sb.Insert(0, digits[(int) (n % 36)]);
                n /= 36;
            }
            return sb.ToString();
        }

        /// <summary>Sanitize a raw appearance.printerGroups value best-effort: malformed entries are dropped,
        /// names/ids normalised, size capped — nothing fails.</summary>
        public static IReadOnlyList<PrinterGroup> SanitizeGroups(JsonNode raw)
        {
            if (!(raw is JsonArray arr)) return null;
            var outL = new List<PrinterGroup>();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in arr)
            {
                if (!(element is JsonObject g)) continue;
                var name = Str(g["name"], 40);
                var id = Str(g["id"], 40);
                if (name.Length == 0) continue;
                // A missing or repeated id gets a fresh one, so ids in the result are unique and
                // the first holder of an id keeps it.
                if (id.Length == 0 || seenIds.Contains(id)) id = NewGroupId();

                var printers = new List<PrinterTarget>();
                if (g["printers"] is JsonArray parr)
                {
                    foreach (var pn in parr)
                    {
                        var t = SanitizeTarget(pn);
                        // Duplicates are found with SamePrinter, so a later bridge-less entry for
                        // the same device is dropped.
                        if (t != null && !printers.Any(p => SamePrinter(p, t))) printers.Add(t);
                        // The cap is checked after adding, so a group holds at most GroupSizeMax
                        // printers and the rest of the array is ignored.
                        if (printers.Count >= GroupSizeMax) break;
                    }
                }
                // A group with no usable printer is skipped before its id is recorded, so a later
                // group may still use that id.
                if (printers.Count == 0) continue;
                seenIds.Add(id);
                outL.Add(new PrinterGroup(id, name, printers));
                if (outL.Count >= GroupsMax) break;
            }
            // An empty result is returned as null, the same as a missing or non-array value.
            return outL.Count > 0 ? outL : null;
        }

        /// <summary>Parse ISiteSettings.appearance JSON and pull out the printer groups.</summary>
        public static IReadOnlyList<PrinterGroup> ParseAppearance(string appearanceJson)
        {
            if (string.IsNullOrWhiteSpace(appearanceJson)) return null;
            try
            {
                // A root that is not an object gives null. Only JsonException is caught here.
                if (!(JsonNode.Parse(appearanceJson) is JsonObject o)) return null;
                return SanitizeGroups(o["printerGroups"]);
            }
            catch (JsonException) { return null; }
        }

        // ---- Print-target preference -------------------------------------------

        /// <summary>Syntactic sanitation only — the stored targets are never validated against live
        /// inventory here.</summary>
        public static DevicePrinterPref SanitizePref(JsonNode raw)
        {
            if (!(raw is JsonObject o)) return DevicePrinterPref.Empty;
            // Only a JSON true enables the prompt; "true" or 1 leave it off.
            var showPrintersOnPrecheck = o["askOnPrecheck"] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
            return new DevicePrinterPref(SanitizeTarget(o["receipt"]), showPrintersOnPrecheck);
        }

        /// <summary>The configured receipt printer a precheck prints to. A null result is the "no printer
        /// configured" state the caller must refuse with.</summary>
        public static PrinterTarget PrecheckTarget(DevicePrinterPref pref) => pref.Receipt;

        /// <summary>The printer the operator picked in the precheck dialog.</summary>
        public static PrinterTarget PrecheckTarget(DevicePrinterPref pref, PrinterTarget explicitChoice) => explicitChoice;

        /// <summary>Sections for the precheck printer <c>&lt;select&gt;</c>:
        /// <list type="bullet">
        /// <item>Device (<see cref="PrinterChoiceKind.Device"/>) — the configured receipt printer, with its
        /// <b>live</b> name and bridge when <paramref name="available"/> lists it.</item>
        /// <item>One section per group, same live-name rule; the section title is the group name.</item>
        /// <item>Other printers (<see cref="PrinterChoiceKind.All"/>) — every available printer that no
        /// group already holds, in inventory order; omitted when empty.</item>
        /// </list></summary>
        public static IReadOnlyList<PrinterChoiceSection> Sections(
            DevicePrinterPref pref, IReadOnlyList<PrinterGroup> groups, IReadOnlyList<PrinterTarget> available,
            string deviceLabel, string othersLabel)
        {
            PrinterTarget Live(PrinterTarget t)
            {
                // The stored device id is kept. A bridge from the live entry is used only when the
                // stored target has none, and a non-empty live name replaces the stored one.
                var hit = available.FirstOrDefault(a => SamePrinter(a, t));
                if (hit == null) return t;
                var bridgeId = !string.IsNullOrEmpty(hit.BridgeId) && string.IsNullOrEmpty(t.BridgeId) ? hit.BridgeId : t.BridgeId;
                var deviceName = !string.IsNullOrEmpty(hit.Name) ? hit.Name : t.Name;
                return new PrinterTarget(t.DeviceId, bridgeId, string.IsNullOrEmpty(deviceName) ? null : deviceName);
            }

            var sections = new List<PrinterChoiceSection>();
            var receipt = pref.Receipt;
            if (receipt != null)
                sections.Add(new PrinterChoiceSection(PrinterChoiceKind.Device, deviceLabel, null, new[] { Live(receipt) }));

            var inGroups = new List<PrinterTarget>();
            // A null group list gives just the device and others sections. `available` must not be
            // null, because both Live and the others filter enumerate it.
            foreach (var g in groups ?? System.Array.Empty<PrinterGroup>())
            {
                sections.Add(new PrinterChoiceSection(PrinterChoiceKind.Group, g.Name, g.Id,
                    g.Printers.Select(Live).ToList()));
                inGroups.AddRange(g.Printers);
            }

            // Only group members are excluded, so the receipt printer can appear both in the
            // device section and under others.
            var others = available.Where(a => !inGroups.Any(g => SamePrinter(g, a))).ToList();
            if (others.Count > 0) sections.Add(new PrinterChoiceSection(PrinterChoiceKind.All, othersLabel, null, others));
            return sections;
        }

        // ---- Inventory sources (print availability) ----------------------------

        /// <summary>Printer candidates from the already-parsed cloud inventory (the <c>bridges</c> array of the
        /// <c>CloudDeviceInventory</c> reply): every non-disabled printer on a bridge whose home or served
        /// locations include the location, unless the printer is assigned to another location.</summary>
        public static IReadOnlyList<LocationPrinter> FromInventory(JsonNode bridges, string locationId)
        {
            var outL = new List<LocationPrinter>();
            // Bad input yields an empty list, never null.
            if (string.IsNullOrEmpty(locationId) || !(bridges is JsonArray arr)) return outL;
            foreach (var bridge in arr.OfType<JsonObject>())
            {
                var bridgeId = Text(bridge["bridgeId"]);
                if (bridgeId == null) continue;
                var served = bridge["servedLocationIds"] as JsonArray;
                var assignedViaServed = served != null && served.Any(n => Text(n) == locationId);
                // The bridge counts if the location is its home or appears among its served
                // locations.
                if (Text(bridge["homeLocationId"]) != locationId && !assignedViaServed) continue;
                // An offline bridge still lists its printers; they are added with the final flag
                // set.
                var online = bridge["online"] is JsonValue bv && bv.GetValueKind() == JsonValueKind.True;
                if (!(bridge["devices"] is JsonArray devices)) continue;
                foreach (var d in devices.OfType<JsonObject>())
                {
                    if (Text(d["kind"]) != "printer") continue;
                    if (d["disabled"] is JsonValue dv && dv.GetValueKind() == JsonValueKind.True) continue;
                    var devLoc = Text(d["locationId"]);
                    // A device with no location, or an empty one, belongs to every location its
                    // bridge covers.
                    if (devLoc is { Length: > 0 } && devLoc != locationId) continue;
                    var id = Text(d["id"]);
                    if (id == null || id.Length == 0) continue;
                    var state = Text(d["state"]);
                    // The name falls back to the device id.
                    outL.Add(new LocationPrinter(id, bridgeId, Text(d["name"]) is { Length: > 0 } nm ? nm : id,
                        "cloud", NonEmptyText(d["role"]), !online || state == "disconnected" || state == "error"));
                }
            }
            return outL;
        }

        /// <summary>The cloud inventory from a whole reply object; a missing reply yields no printers.</summary>
        public static IReadOnlyList<LocationPrinter> FromInventoryReply(JsonObject reply, string locationId) =>
            FromInventory(reply?["bridges"], locationId);

        /// <summary>Printer candidates on the local LAN from a <c>LocalDeviceList</c> reply. No location
        /// applies: everything listed counts.</summary>
        public static IReadOnlyList<LocationPrinter> FromLocalDevices(JsonNode reply)
        {
            var outL = new List<LocationPrinter>();
            if (!(reply is JsonObject ro) || !(ro["devices"] is JsonArray arr)) return outL;
            foreach (var d in arr.OfType<JsonObject>())
            {
                if (Text(d["kind"]) != "printer") continue;
                var id = Text(d["id"]);
                if (id == null || id.Length == 0) continue;
                // The LAN reply nests state under status, unlike the flat cloud state.
                var state = Text(d["status"] is JsonObject sObj ? sObj["state"] : null);
                outL.Add(new LocationPrinter(id, null, Text(d["name"]) is { Length: > 0 } nm ? nm : id, "local",
                    NonEmptyText(d["role"]), state == "disconnected" || state == "error"));
            }
            return outL;
        }

        /// <summary>The print capabilities of the <c>deviceId</c> printer (or, without one, the receipt printer) from a
        /// <c>LocalDeviceList</c> reply, or null when the printer isn't listed or advertises none.</summary>
        public static PrintDocPrinterCaps CapsFromLocalDevices(JsonNode reply, string deviceId)
        {
            if (!(reply is JsonObject ro) || !(ro["devices"] is JsonArray arr)) return null;
            // With a device id the match is by id only; without one, the first device whose role
            // is receipt_printer is taken.
            var print = arr.OfType<JsonObject>()
                .FirstOrDefault(d => !string.IsNullOrEmpty(deviceId) ? Text(d["id"]) == deviceId : Text(d["role"]) == "receipt_printer")?
                ["print"] as JsonObject;
            static bool Flag(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;
            if (print == null) return null;
            // charsB must be a whole number of at least 1, e.g. 42.0 gives 42 while 42.5 or 0 give
            // null. Neither charsB nor rasterFontB alone keeps the result non-null.
            var caps = new PrintDocPrinterCaps(
                Flag(print["fontB"]),
                print["charsB"] is JsonValue cv && cv.GetValueKind() == JsonValueKind.Number && cv.TryGetValue<double>(out var d) && d >= 1 && d == Math.Floor(d)
                    ? (int?) d : null,
                Flag(print["copies"]),
                Flag(print["rasterFontB"]))
            {
                Symbologies = print["symbologies"] is JsonArray ss ? ss.Select(Text).OfType<string>().ToList() : Array.Empty<string>(),
                BarcodeSize = Flag(print["barcodeSize"]),
                PartialCut = Flag(print["partialCut"]),
                Red = Flag(print["red"]),
                Invert = Flag(print["invert"]),
            };
            // All-false/empty flags are no stamp — the caller falls back like a missing key.
            return caps.FontB || caps.Copies || caps.Symbologies.Count > 0 || caps.BarcodeSize || caps.PartialCut || caps.Red || caps.Invert ? caps : null;
        }

        /// <summary>
        /// Unlike Str, this neither trims nor caps, and it returns null for non-strings.
        /// </summary>
        private static string Text(JsonNode n) =>
            n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        private static string NonEmptyText(JsonNode n) { var s = Text(n); return s is { Length: > 0 } ? s : null; }
    }
}
