/*
 * Derives identity data from a provenance chain made of a root token and, for local grants, an
 * issuance and a child token. IsLocal picks the branch in every method: the child token supplies
 * the actor and grant hash when it is present, otherwise the root does. Snapshots flattens three
 * version counters into a map.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Sync.Autonomy
{
    /// <summary>Provenance chain: <c>{ root, issuance?, child? }</c>.</summary>
    public sealed record AuthorChain(string Root, PosTransport? Issuance = null, string Child = "")
    {
        /// <summary>True when a staff-signed local grant follows the company root.</summary>
        public bool IsLocal => Child.Length != 0;

        /// <summary>Derived <c>actor</c>.</summary>
        public Dictionary<string, object?> Actor()
        {
            // When a local grant exists, the actor comes from the child payload alone, and root
            // claims are ignored.
            if (IsLocal)
            {
                var p = JwsParser.PayloadOf(Child);
                return new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["kind"] = "localStaff",
                    ["localStaffId"] = JsonFields.Str(p, "localStaffId"),
                    ["personGeneration"] = JsonFields.Num(p, "personGeneration"),
                    ["staffCreateOperationId"] = JsonFields.Str(p, "staffCreateOperationId"),
                };
            }
            // Root actors report kind staff with the token subject in place of a local staff id.
            var r = JwsParser.PayloadOf(Root);
            return new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["kind"] = "staff",
                ["sub"] = JsonFields.Str(r, "sub"),
                ["personGeneration"] = JsonFields.Num(r, "personGeneration"),
            };
        }

        /// <summary>Envelope chain digests.</summary>
        public List<object?> Hashes()
        {
            // The order is fixed as root, issuance command, then child, so a non-local chain
            // yields one digest and a local one yields three.
            var hashes = new List<object?> { B64u.Sha256(Root) };
            if (IsLocal)
            {
                hashes.Add(B64u.Sha256(Issuance!.Cmd));
                hashes.Add(B64u.Sha256(Child));
            }
            return hashes;
        }

        /// <summary>Idempotency-conflict chain, transport-shaped minus super chain.</summary>
        public PosChain TransportChain()
        {
            if (!IsLocal) return new PosChain(Root);
            // The with expression copies Issuance, so the stored record keeps its Chain while the
            // transport copy drops it.
            return new PosChain(Root, Issuance! with { Chain = null }, Child);
        }

        /// <summary>Envelope chain for local-grant authorship.</summary>
        public LanChain ToLanChain() =>
            new LanChain(Root, Issuance is null ? "" : PosWire.Encode(Issuance), Child);

        /// <summary>Grant hash for confirmations.</summary>
        public string GrantHash() => B64u.Sha256(IsLocal ? Child : Root);
    }

    /// <summary>Converged Autonomy snapshot versions.</summary>
    public sealed record Snapshots(long RosterVersion, long RevocationsVersion, long PolicyVersion)
    {
        /// <summary>
        /// Keys are camelCase and compared ordinally, so lookups must match case exactly.
        /// </summary>
        public Dictionary<string, object?> ToMap() => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["rosterVersion"] = RosterVersion,
            ["revocationsVersion"] = RevocationsVersion,
            ["policyVersion"] = PolicyVersion,
        };
    }
}
