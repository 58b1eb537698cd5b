/*
 * Converts JSON bodies from the staff endpoints into model objects, and builds the JSON bodies for
 * creating and updating employees. Most parsers go through Root, which throws FormatException on
 * bad JSON or a non-object root. They then take one named property and map each element with
 * Employee or Shift through the Wire helpers. Some missing strings fall back to "" and others stay
 * null. ParseUnreturnedProperty and ParseError use BusinessEnv.ParseObject instead, and fall back
 * to an empty result when it yields null. CreateBody and UpdateBody add only the keys that apply,
 * so a missing key carries meaning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Staff
{
    /// <summary>
    /// JSON↔модель для /staff/v1/*.
    /// </summary>
    public static class StaffCodec
    {
        /// <summary>Клиент НЕ решает, к какому ярлыку причислить; он показывает «как есть».</summary>
        public static IReadOnlyList<StaffEmployee> ParseEmployees(string body)
            => Wire.Objects(Root(body)["employees"]).Select(Employee).ToList();

        /// <summary>
        /// A malformed body still throws through Root, but a missing or non-object "employee"
        /// property gives null.
        /// </summary>
        public static StaffEmployee ParseEmployee(string body)
            => Root(body)["employee"] is JsonObject o ? Employee(o) : null;

        /// <summary>
        /// Does not throw like the Root-based parsers: if BusinessEnv.ParseObject yields null, the
        /// caller gets an empty list.
        /// </summary>
        public static IReadOnlyList<string> ParseUnreturnedProperty(string body)
            => BusinessEnv.ParseObject(body) is { } o ? Wire.StrList(o, "unreturnedProperty") : new List<string>();

        public static IReadOnlyList<StaffShift> ParseShifts(string body)
            => Wire.Objects(Root(body)["shifts"]).Select(Shift).ToList();

        /// Справочник ролей по ID.
        public static IReadOnlyList<StaffRoleDoc> ParseRoles(string body)
            => Wire.Objects(Root(body)["roles"]).Select(r => new StaffRoleDoc
            {
                Id = Wire.Str(r, "id") ?? "",
                Kind = Wire.Str(r, "kind"),
                Name = Wire.StrMap(r, "name"),
                Disabled = Wire.Bool(r, "disabled"),
            }).ToList();

        /// <summary>
        /// Shortcut that keeps only sentTo, which is "" when the field is absent.
        /// </summary>
        public static string ParseInvite(string body) => ParseInviteFull(body).SentTo;

        /// Что вернулось по приглашению: куда отправлено, как доставлено и почему нет.
        public static StaffInvite ParseInviteFull(string body)
        {
            var root = Root(body);
            // The nested invite object is optional. When it is missing or not an object, url,
            // login and tempPassword all become "".
            var invite = root["invite"] as JsonObject;
            return new StaffInvite(
                Wire.Str(root, "sentTo") ?? "",
                Wire.Str(root, "delivery") ?? "",
                Wire.Str(root, "mailError") ?? "",
                invite != null ? Wire.Str(invite, "url") ?? "" : "",
                invite != null ? Wire.Str(invite, "login") ?? "" : "",
                invite != null ? Wire.Str(invite, "tempPassword") ?? "" : "");
        }

        public static StaffErrorBody ParseError(string body)
        {
            var o = BusinessEnv.ParseObject(body);
            // An unreadable body gives an empty code, not attachable, limit 0. StaffErrors.Kind
            // maps that empty code to NoNetwork.
            if (o == null) return new StaffErrorBody("", false, 0);
            // A missing limit becomes 0.
            return new StaffErrorBody(Wire.Str(o, "error") ?? "", Wire.Bool(o, "attachable"), Wire.Int(o, "limit") ?? 0);
        }

        /// Создать: без входа → без пароля (email только если задан); с входом — email + пароль.
        public static JsonObject CreateBody(string name, string email, string role, string password, bool hasLogin,
            string roleId = null, bool attachExisting = false)
        {
            // Requires a non-null name, because Trim is called on it directly. The role goes out
            // as given.
            var body = new JsonObject { ["name"] = name.Trim(), ["role"] = role };
            // roleId is trimmed and sent only when something is left, so "  r1 " becomes "r1" and
            // "   " is left out.
            var rid = roleId?.Trim();
            if (!string.IsNullOrEmpty(rid)) body["roleId"] = rid;
            // Without a login the body says hasLogin false explicitly, and sends email only if it
            // is non-blank, lowercased.
            if (!hasLogin)
            {
                body["hasLogin"] = false;
                var e = email.Trim();
                if (e.Length > 0) body["email"] = e.ToLowerInvariant();
            }
            else
            {
                // With a login, email is always sent, even if empty, and hasLogin is not. Exactly
                // one of attachExisting or password is added.
                body["email"] = email.Trim().ToLowerInvariant();
                // attachExisting: слать ПОЛЬЗОВАТЕЛЬСКИЙ пароль в существующий аккаунт нельзя.
                if (attachExisting) body["attachExisting"] = true;
                else body["password"] = password;
            }
            return body;
        }

        /// <summary>
        /// Each argument left at its default leaves its key out, so calling with no arguments gives
        /// {}. A null or empty password is also left out. Name is trimmed, role is not.
        /// </summary>
        public static JsonObject UpdateBody(string name = null, string role = null, bool? active = null,
            string password = null)
        {
            var body = new JsonObject();
            if (name != null) body["name"] = name.Trim();
            if (role != null) body["role"] = role;
            if (active.HasValue) body["active"] = active.Value;
            if (!string.IsNullOrEmpty(password)) body["password"] = password;
            return body;
        }

        /// <summary>
        /// Both a JsonException and a root that is not an object (an array, or the literal null,
        /// which parses to null) end up as FormatException.
        /// </summary>
        private static JsonObject Root(string body)
        {
            try { return JsonNode.Parse(body) as JsonObject ?? throw new FormatException("staff: ответ — не объект JSON"); }
            catch (JsonException e) { throw new FormatException("staff: битый JSON", e); }
        }

        /// <summary>
        /// sub, name, role, createdAt and updatedAt default to "". All other fields stay as Wire
        /// returns them. hasLogin and active go through BoolN rather than Bool.
        /// </summary>
        private static StaffEmployee Employee(JsonObject e) => new StaffEmployee
        {
            Sub = Wire.Str(e, "sub") ?? "",
            Email = Wire.Str(e, "email"),
            Name = Wire.Str(e, "name") ?? "",
            Role = Wire.Str(e, "role") ?? "",
            RoleId = Wire.Str(e, "roleId"), WorkRole = Wire.Str(e, "workRole"),
            HasLogin = Wire.BoolN(e, "hasLogin"),
            Color = Wire.Str(e, "color"), Active = Wire.BoolN(e, "active"), Notes = Wire.Str(e, "notes"),
            HomeLocationId = Wire.Str(e, "homeLocationId"), LocationIds = Wire.StrList(e, "locationIds"),
            Source = Wire.Str(e, "source"),
            CreatedAt = Wire.Str(e, "createdAt") ?? "",
            UpdatedAt = Wire.Str(e, "updatedAt") ?? "",
        };

        /// <summary>
        /// A missing breakMinutes becomes 0. In each break, start defaults to "" while end may stay
        /// null.
        /// </summary>
        private static StaffShift Shift(JsonObject s) => new StaffShift
        {
            Id = Wire.Str(s, "id") ?? "",
            EmployeeSub = Wire.Str(s, "employeeSub") ?? "",
            Date = Wire.Str(s, "date") ?? "",
            PlannedStart = Wire.Str(s, "plannedStart"),
            PlannedEnd = Wire.Str(s, "plannedEnd"),
            BreakMinutes = Wire.Dbl(s, "breakMinutes") ?? 0,
            Note = Wire.Str(s, "note"),
            ActualStart = Wire.Str(s, "actualStart"),
            ActualEnd = Wire.Str(s, "actualEnd"),
            ActualSource = Wire.Str(s, "actualSource"),
            LocationId = Wire.Str(s, "locationId") ?? "",
            Breaks = Wire.Objects(s["breaks"]).Select(b => new StaffShiftBreak(Wire.Str(b, "start") ?? "", Wire.Str(b, "end"))).ToList(),
            PublishedAt = Wire.Str(s, "publishedAt") ?? "",
            CreatedAt = Wire.Str(s, "createdAt") ?? "",
            UpdatedAt = Wire.Str(s, "updatedAt") ?? "",
        };
    }
}
