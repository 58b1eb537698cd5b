/*
 * Models an unlock outcome as one of five nested records that callers can pattern-match.
 */
using System.Security.Cryptography;
namespace Garvora.Sync.Autonomy
{
    public abstract record PosUnlockResult
    {
        /// <summary>
        /// The private constructor lets only these nested records derive from the base.
        /// </summary>
        private PosUnlockResult() { }
        public sealed record Ok(PosOperatorSession Session) : PosUnlockResult;
        public sealed record Wrong(long DelayedUntilSec, long LockedUntilSec) : PosUnlockResult;
        public sealed record Locked(long UntilSec) : PosUnlockResult;
        public sealed record Delayed(long UntilSec) : PosUnlockResult;
        public sealed record Refused(string Code) : PosUnlockResult;
    }
}
