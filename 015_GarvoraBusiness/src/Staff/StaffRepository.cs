/*
 * Wraps the staff admin endpoints under /admin/staff. Each public method builds a path and an
 * optional JSON body and goes through CallAsync, which turns transport errors, error responses and
 * unparseable bodies into StaffResult.Err and successful bodies into StaffResult.Ok. Methods that
 * may carry a password go through CallWithStaffPasswordAsync. For the Yc brand circuit with a
 * non-empty password, it checks the local strength policy and sends an SRP verifier in place of
 * the plain password. If the server reports that verifiers are unsupported or the password is
 * weak, it resends the original body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;
using Garvora.Core.Config;
using Garvora.Auth.Yc;

namespace Garvora.Business.Staff
{
    /// <summary>Account management against the perimeter <c>/staff</c> surface.</summary>
    public sealed partial class StaffRepository
    {
        private readonly BusinessEnv env;
        public StaffRepository(BusinessEnv env) => this.env = env;

        private const string Base = "/admin/staff";

        public Task<StaffResult<IReadOnlyList<StaffEmployee>>> ListAsync(CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Get, Base, null, StaffCodec.ParseEmployees, ct);

        /// <summary>Shift records for a month; a null or blank locationId leaves the location filter off.</summary>
        public Task<StaffResult<IReadOnlyList<StaffShift>>> ShiftsAsync(string month, string? locationId = null, CancellationToken ct = default)
        {
            // A null or blank locationId adds no parameter; otherwise the value is URL-escaped.
            string scoped = string.IsNullOrWhiteSpace(locationId) ? "" : "&locationId=" + Uri.EscapeDataString(locationId);
            return this.CallAsync(HttpMethod.Get, $"{Base}/shifts?month={month}{scoped}", null, StaffCodec.ParseShifts, ct);
        }

        public Task<StaffResult<IReadOnlyList<StaffRoleDoc>>> RolesAsync(CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Get, Base + "/roles", null, StaffCodec.ParseRoles, ct);

        /// <summary>
        /// A success body without a parseable employee yields a default StaffEmployee rather than
        /// an error.
        /// </summary>
        public async Task<StaffResult<StaffEmployee>> CreateAsync(
            string name,
            string email,
            string role,
            string? password,
            bool hasLogin,
            bool attachExisting = false,
            CancellationToken ct = default)
            => await this.CallWithStaffPasswordAsync(HttpMethod.Post, Base,
                    StaffCodec.CreateBody(name, email, role, password, hasLogin, null, attachExisting),
                    b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(), ct)
                .ConfigureAwait(false);

        /// <summary>
        /// The result pairs the employee with ParseUnreturnedProperty, both read from the same
        /// response body.
        /// </summary>
        public Task<StaffResult<StaffUpdate>> SetActiveAsync(string sub, bool active, CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Put, Base + '/' + Enc(sub), StaffCodec.UpdateBody(null, null, active, null),
                b => new StaffUpdate(StaffCodec.ParseEmployee(b) ?? new StaffEmployee(), StaffCodec.ParseUnreturnedProperty(b)), ct);

        /// <summary>
        /// UpdateBody receives only the name; the other three arguments are null.
        /// </summary>
        public Task<StaffResult<StaffEmployee>> RenameAsync(string sub, string name, CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Put, Base + '/' + Enc(sub), StaffCodec.UpdateBody(name, null, null, null),
                b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(), ct);

        public Task<StaffResult<StaffEmployee>> SetRoleAsync(string sub, string role, CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Put, Base + '/' + Enc(sub), StaffCodec.UpdateBody(null, role, null, null),
                b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(), ct);

        public async Task<StaffResult<StaffEmployee>> SetPasswordAsync(string sub, string? password, CancellationToken ct = default)
            => await this.CallWithStaffPasswordAsync(HttpMethod.Put, Base + '/' + Enc(sub),
                    StaffCodec.UpdateBody(null, null, null, password),
                    b => StaffCodec.ParseEmployee(b) ?? new StaffEmployee(), ct)
                .ConfigureAwait(false);

        /// <summary>
        /// Any successful response maps to true, whatever its body.
        /// </summary>
        public Task<StaffResult<bool>> DeleteAsync(string sub, CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Delete, Base + '/' + Enc(sub), null, _ => true, ct);

        /// <summary>
        /// An empty JSON object is sent as the body.
        /// </summary>
        public Task<StaffResult<StaffInvite>> InviteAsync(string sub, CancellationToken ct = default)
            => this.CallAsync(HttpMethod.Post, Base + '/' + Enc(sub) + "/invite", new JsonObject(),
                StaffCodec.ParseInviteFull, ct);

        private async Task<StaffResult<T>> CallWithStaffPasswordAsync<T>(HttpMethod method, string path, JsonObject body, Func<string, T> parse, CancellationToken ct)
        {
            // A missing or non-string password reads as null and sends the request unchanged.
            string? password = body["password"] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
            if (env.Brand.Circuit != BrandCircuit.Yc || string.IsNullOrEmpty(password))
                return await this.CallAsync(method, path, body, parse, ct).ConfigureAwait(false);

            // A policy failure returns weak_password with status 400 and makes no network call.
            if (!StaffPasswordMeetsPolicy(password))
                return new StaffResult<T>.Err("weak_password", 400, false, 0);

            // The body is cloned so the original, with the plain password, stays available for the
            // fallback below.
            JsonObject srpBody = (JsonObject)body.DeepClone();
            srpBody["password"] = "";
            // The verifier is computed on the thread pool; the token only prevents a run that has
            // not yet started.
            srpBody["passwordVerifier"] = await Task
                .Run(() => YcSrp.NewVerifierRecord(password), ct)
                .ConfigureAwait(false);
            StaffResult<T> result = await this.CallAsync(method, path, srpBody, parse, ct).ConfigureAwait(false);
            // On these two server codes the original plain-password body is sent, and that second
            // result is returned whatever it is.
            if (result is StaffResult<T>.Err failure
                && failure.Code is "password_verifier_unsupported" or "weak_password")
                return await this.CallAsync(method, path, body, parse, ct).ConfigureAwait(false);
            return result;
        }

        [GeneratedRegex("[a-z]")] private static partial Regex Lower();
        [GeneratedRegex("[A-Z]")] private static partial Regex Upper();
        [GeneratedRegex("[0-9]")] private static partial Regex Digit();
        /// <summary>
        /// Special counts any character outside ASCII letters and digits, such as a space or an
        /// accented letter.
        /// </summary>
        [GeneratedRegex("[^a-zA-Z0-9]")] private static partial Regex Special();
        /// <summary>
        /// "Abcdef1!" passes with exactly 8 characters, while "Abcdefg1" fails for lack of a
        /// special character.
        /// </summary>
        public static bool StaffPasswordMeetsPolicy(string password)
            => password.Length >= 8 && Lower().IsMatch(password) && Upper().IsMatch(password)
                && Digit().IsMatch(password) && Special().IsMatch(password);

        private static string Enc(string value) => Uri.EscapeDataString(value);

        private async Task<StaffResult<T>> CallAsync<T>(HttpMethod method, string path, JsonNode? body, Func<string, T> parse, CancellationToken ct)
        {
            ApiResponse r;
            try
            {
                // Any exception other than cancellation of this token, including an
                // OperationCanceledException raised without it, becomes an Err with empty code and
                // status 0.
                r = await env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return new StaffResult<T>.Err("", 0, false, 0);
            }

            if (!r.Ok)
            {
                // The error body supplies the code, the attachable flag and the limit; the status
                // comes from the response.
                StaffErrorBody err = StaffCodec.ParseError(r.Body);
                return new StaffResult<T>.Err(err.Error, r.Status, err.Attachable, err.Limit);
            }

            try
            {
                return new StaffResult<T>.Ok(parse(r.Body));
            }
            catch (FormatException)
            {
                // Only FormatException from the parser is caught, becoming an Err with an empty
                // code but the real status.
                return new StaffResult<T>.Err("", r.Status, false, 0);
            }
        }
    }
}
