/*
 * Declares record types for a POS change request and its optional staff intent, which is either a
 * Create or a Revoke.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Sync.Autonomy
{
    public sealed record PosV2Request(string Type, string TargetKind, string TargetId,
        V2Body? Body = null, bool Fact = false, IReadOnlyList<string>? Deps = null,
        string? BaseVersion = null, PosStaffIntent? Staff = null);

    public abstract record PosStaffIntent
    {
        /// <summary>
        /// The private constructor lets only the nested Create and Revoke records derive from this
        /// type.
        /// </summary>
        private PosStaffIntent() { }

        public sealed record Create(string Name, string Email, RoleRef Role, string Pin,
            IReadOnlyList<DeviceRef>? Devices = null) : PosStaffIntent;
        public sealed record Revoke(Person Target, long Generation, string Scope = "location",
            string Reason = "") : PosStaffIntent;
    }
}
