/*
 * Keeps a per-location JSON register of POS workstations: a document with a version, an optional
 * `updatedAt` and a `registers` object keyed by device id. Parse turns stored text into a
 * document. Touch, Unlock and Return either hand back the input document unchanged or edit a deep
 * copy. Encode serializes the result. NeedsTouch decides whether a workstation has anything worth
 * writing, and State and Screen turn its entry's lock and retired marks into what it should show.
 * When the register is full, EvictionCandidate picks the entry that Touch removes to make room.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Data
{
    // De registerleiding: het JSON-register op pos-registers.json (versie 2).
    public static class PosRegisterControl
    {
        public const int MaxRegisters = 200;
        public const int FileVersion = 2;

        /// <summary>
        /// Builds the storage key; for example owner "a" and location "b" give
        /// users/a/locations/b/pos-registers.json.
        /// </summary>
        public static string Path(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/pos-registers.json";

        private const int NameMax = 60;
        /// <summary>
        /// Trims the name and cuts it to 60 characters; blank input becomes null so that Set
        /// deletes the key, e.g. "  Kassa 1 " becomes "Kassa 1".
        /// </summary>
        private static string? CleanName(string? name)
        {
            var t = (name ?? "").Trim();
            if (t.Length > NameMax) t = t[..NameMax];
            return t.Length == 0 ? null : t;
        }

        public static JsonObject Empty() => new JsonObject { ["v"] = FileVersion, ["registers"] = new JsonObject() };

        // Een leeg of kapot bestand leest als een leeg register.
        public static JsonObject Parse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty();
            JsonObject? doc;
            try
            {
                // A valid JSON array or number parses fine but `as` turns it into null, which the
                // check below handles.
                doc = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                return Empty();
            }
            if (doc == null) return Empty();
            // Later code reads `registers` as an object, so a missing or wrongly typed value is
            // replaced while other top-level fields stay.
            if (doc["registers"] is not JsonObject) doc["registers"] = new JsonObject();
            return doc;
        }

        public static string Encode(JsonObject doc, string now)
        {
            // Works on a deep copy so the caller's document does not gain `v` or `updatedAt`.
            var copy = Copy(doc);
            copy["v"] = FileVersion;
            copy["updatedAt"] = now;
            return copy.ToJsonString();
        }

        private static JsonObject Copy(JsonObject o) => o.DeepClone().AsObject();

        private static string? Str(JsonObject? o, string key)
        {
            // Only string values count; numbers, objects and blank strings all read as null.
            var s = o?[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// A null id, a missing `registers` or a non-object entry yields null instead of throwing.
        /// </summary>
        private static JsonObject? Entry(JsonObject? doc, string? id) => id == null ? null : (doc?["registers"] as JsonObject)?[id] as JsonObject;

        /// <summary>
        /// Protected entries are never picked for eviction: ids in `keep`, entries with any `lock`
        /// object, retired entries and entries with a `shiftBy`.
        /// </summary>
        public static bool IsProtected(string id, JsonObject? e, IReadOnlySet<string> keep)
        {
            if (keep.Contains(id)) return true;
            if (e == null) return false;
            if (e["lock"] is JsonObject || Str(e, "status") == "retired") return true;
            // Een ingelogd register (`shiftBy`) telt ook als in gebruik.
            return Str(e, "shiftBy") != null;
        }

        public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Heartbeat interval: an otherwise unchanged entry is rewritten once its `lastSeenAt` is
        /// at least 30 minutes old.
        /// </summary>
        private static readonly TimeSpan TouchEvery = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan EvictMinSilent = TimeSpan.FromHours(24);

        // Het langst stille, onbeschermde register dat minstens `EvictMinSilent` niets liet horen.
        public static string? EvictionCandidate(JsonObject doc, IEnumerable<string> keepIds, DateTimeOffset now)
        {
            // Reuses the caller's set when it already is one; otherwise builds an ordinal set.
            var keep = keepIds as IReadOnlySet<string> ?? new HashSet<string>(keepIds, StringComparer.Ordinal);
            string? oldest = null;
            var oldestSeen = DateTimeOffset.MaxValue;
            if (doc["registers"] is not JsonObject regs) return null;
            foreach (var (id, node) in regs)
            {
                var e = node as JsonObject;
                if (IsProtected(id, e, keep)) continue;
                // A missing or unparsable `lastSeenAt` becomes MinValue, which skips the silence
                // check and ranks the entry as oldest.
                var seen = DateTimeOffset.TryParse(Str(e, "lastSeenAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
                    ? t
                    : DateTimeOffset.MinValue;
                // Example: `lastSeenAt` 13:00 yesterday and now 12:00 today gives 23 hours, below
                // 24, so the entry is skipped.
                if (seen != DateTimeOffset.MinValue && now - seen < EvictMinSilent) continue;
                // Equal times are broken by ordinal id order, so the pick does not depend on the
                // order of properties in the file.
                if (oldest == null || seen < oldestSeen || (seen == oldestSeen && string.CompareOrdinal(id, oldest) < 0))
                {
                    oldest = id;
                    oldestSeen = seen;
                }
            }
            return oldest;
        }

        /// <summary>
        /// A null set gives an empty but non-null list, which still lets Touch evict, only with
        /// nothing extra kept.
        /// </summary>
        public static IReadOnlyCollection<string> KeepIdsOf(PosWorkspaceSet? set)
            => set != null ? set.Routing.ByDevice.Keys.ToArray() : Array.Empty<string>();

        public static PosRegisterState State(JsonObject doc, string? deviceId)
        {
            var e = Entry(doc, deviceId);
            // Without an entry, and with neither a retired status nor a lock id, the workstation
            // counts as active; retired wins over a lock.
            if (e == null) return PosRegisterState.Active;
            if (Str(e, "status") == "retired") return PosRegisterState.Retired;
            if (Str(e["lock"] as JsonObject, "id") != null) return PosRegisterState.Locked;
            return PosRegisterState.Active;
        }

        // Een slot dat al bevestigd is (`ackLockId`) toont geen scherm meer.
        public static PosRegisterScreen Screen(JsonObject doc, string? deviceId, string? ackLockId)
        {
            var state = State(doc, deviceId);
            var e = Entry(doc, deviceId);
            if (state == PosRegisterState.Locked)
            {
                var mark = MarkOf(e?["lock"] as JsonObject);
                // An acknowledged lock shows as active only while the stored lock still has that
                // same id; a new lock shows again.
                if (ackLockId != null && mark?.Id == ackLockId) return new PosRegisterScreen(PosRegisterState.Active);
                return new PosRegisterScreen(state, mark);
            }
            if (state == PosRegisterState.Retired) return new PosRegisterScreen(state, MarkOf(e?["retired"] as JsonObject));
            return new PosRegisterScreen(PosRegisterState.Active);
        }

        public static bool NeedsTouch(JsonObject doc, PosRegisterSelf self, DateTimeOffset now)
        {
            var e = Entry(doc, self.DeviceId);
            if (e == null) return true;
            // Compares against the cleaned name, as Touch stores it, so a name over 60 characters
            // does not ask for a rewrite every time.
            if ((Str(e, "name") ?? "") != (CleanName(self.DeviceName) ?? "")) return true;
            if ((Str(e, "stationId") ?? "") != (self.StationId ?? "")) return true;
            if ((Str(e, "shiftBy") ?? "") != (self.ShiftBy ?? "")) return true;

            var device = PosDeviceReport.Sanitize(self.Device);
            if (device != null)
            {
                var stored = PosDeviceReport.Sanitize(e["device"]);
                if (stored == null) return true;
                // A changed device report is only written when the stored one has no parsable
                // `reportedAt` or is at least `RewriteMin` old.
                if (PosDeviceReport.Fingerprint(stored) != PosDeviceReport.Fingerprint(device)
                    && (!DateTimeOffset.TryParse(Str(stored, "reportedAt"), out var deviceAt) || now - deviceAt >= PosDeviceReport.RewriteMin))
                    return true;
            }

            var update = PosUpdateReport.Sanitize(self.Update);
            if (update != null)
            {
                var stored = PosUpdateReport.Sanitize(e["update"]);
                if (stored == null) return true;
                if (PosUpdateReport.Fingerprint(stored) != PosUpdateReport.Fingerprint(update)
                    && (!DateTimeOffset.TryParse(Str(stored, "reportedAt"), out var updateAt) || now - updateAt >= PosUpdateReport.RewriteMin))
                    return true;
            }

            if (self.Settings != null && PosSettingsStatus.Due(e["settings"], self.Settings, now.ToUnixTimeMilliseconds()).Due) return true;

            // With nothing changed, the heartbeat decides: a missing, unparsable or 30-minute-old
            // `lastSeenAt` asks for a touch.
            return !DateTimeOffset.TryParse(Str(e, "lastSeenAt"), out var seen) || now - seen >= TouchEvery;
        }

        // Hoe lang tot het instellingenrapport weer geschreven mag worden; null als er niets te wachten valt.
        public static TimeSpan? SettingsRetryIn(JsonObject doc, PosRegisterSelf self, DateTimeOffset now)
        {
            if (self.Settings == null) return null;
            var due = PosSettingsStatus.Due(Entry(doc, self.DeviceId)?["settings"], self.Settings, now.ToUnixTimeMilliseconds());
            // Gives a wait only when settings are not yet due and the status reports a wait in
            // milliseconds.
            return !due.Due && due.WaitMs is long wait ? TimeSpan.FromMilliseconds(wait) : null;
        }

        private static void Set(JsonObject o, string key, string? value)
        {
            // Null or empty values delete the key, so clearing a field removes it from the entry.
            if (string.IsNullOrEmpty(value)) o.Remove(key);
            else o[key] = value;
        }

        // Schrijft dit werkstation in het register. Is het register vol, dan maakt alleen
        // een stil werkstation plaats, en alleen als `KeepIds` gezet is.
        public static JsonObject Touch(JsonObject doc, PosRegisterSelf self, string now)
        {
            string? evict = null;
            // Only a device not yet in the register triggers the capacity check; existing entries
            // are updated even when the register holds 200 or more.
            if (Entry(doc, self.DeviceId) == null && (doc["registers"] as JsonObject)?.Count >= MaxRegisters)
            {
                // Without `KeepIds` a full register is returned as is, so the new workstation is
                // simply not added.
                if (self.KeepIds == null) return doc;
                // The `now` text is parsed for the silence comparison; if it cannot be parsed, the
                // current UTC time is used.
                var at = DateTimeOffset.TryParse(now, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : DateTimeOffset.UtcNow;
                evict = EvictionCandidate(doc, self.KeepIds, at);
                if (evict == null) return doc;
            }

            var copy = Copy(doc);
            var regs = copy["registers"]!.AsObject();
            if (evict != null) regs.Remove(evict);

            var e = Entry(copy, self.DeviceId);
            // `firstSeenAt` is set only when the entry is created; an existing entry keeps its
            // own.
            if (e == null) e = new JsonObject { ["firstSeenAt"] = now };
            e["lastSeenAt"] = now;
            Set(e, "name", CleanName(self.DeviceName));
            Set(e, "stationId", self.StationId);
            var shiftBy = self.ShiftBy;
            Set(e, "shiftBy", shiftBy != null && shiftBy.Length > MaxRegisters ? shiftBy[..MaxRegisters] : shiftBy);

            var device = PosDeviceReport.Sanitize(self.Device);
            // An absent or rejected report leaves the stored device and update reports in place.
            if (device != null) e["device"] = device;
            var update = PosUpdateReport.Sanitize(self.Update);
            if (update != null) e["update"] = update;

            if (self.Settings != null)
            {
                var ms = DateTimeOffset.TryParse(now, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var nowAt)
                    ? nowAt.ToUnixTimeMilliseconds()
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Settings are merged with the stored status at `now` in Unix milliseconds; a null
                // merge leaves the stored value.
                var settings = PosSettingsStatus.Merge(e["settings"], self.Settings, ms);
                if (settings != null) e["settings"] = settings;
            }

            // A new entry is attached only here; an existing entry was edited in place inside the
            // copy.
            if (!regs.ContainsKey(self.DeviceId)) regs[self.DeviceId] = e;
            return copy;
        }

        public static JsonObject Unlock(JsonObject doc, string id, string lockId)
        {
            // Removes the lock only when its id matches `lockId`; any other id returns the same
            // document instance, unchanged.
            if (Str(Entry(doc, id)?["lock"] as JsonObject, "id") != lockId) return doc;
            var copy = Copy(doc);
            Entry(copy, id)!.Remove("lock");
            return copy;
        }

        public static JsonObject Return(JsonObject doc, string id)
        {
            // Clears both the status and the retired mark, but only for a retired entry; other
            // entries return the document unchanged.
            if (Str(Entry(doc, id), "status") != "retired") return doc;
            var copy = Copy(doc);
            var e = Entry(copy, id)!;
            e.Remove("status");
            e.Remove("retired");
            return copy;
        }

        internal static string? LockIdOf(JsonObject doc, string id)
            => Str(Entry(doc, id)?["lock"] as JsonObject, "id");

        /// <summary>
        /// Builds a mark from the `id`, `at`, `byName` and `reason` strings, with blank values as
        /// null, and gives null for a missing object.
        /// </summary>
        internal static PosRegisterMark? MarkOf(JsonObject? o)
            => o != null ? new PosRegisterMark(Str(o, "id"), Str(o, "at"), Str(o, "byName"), Str(o, "reason")) : null;
    }
}
