/*
 * Classifies the writer for write checks: BrandCircuit.Yc maps straight to WriterTrust.Yc,
 * non-staff are owners, and staff are trusted only when the broker callback reports credentials,
 * optionally asking a second time with its cooldown ignored.
 */
using Garvora.Core.Config;

namespace Garvora.Auth.Aws;

public enum WriterTrust { Owner, StaffTrusted, StaffUntrusted, Yc }

public static class WriterTrustResolver
{
    /// <summary>
    /// Only StaffUntrusted is refused.
    /// </summary>
    public static bool AllowsPrivilegedWrite(this WriterTrust t) => t != WriterTrust.StaffUntrusted;

    public static async Task<WriterTrust> ResolveAsync(BrandCircuit circuit, bool isStaff, bool refreshIfUntrusted, Func<bool, Task<bool>> brokerHasCredentials)
    {
        // Callback failures count as no credentials; cancellation still propagates.
        async Task<bool> HasCredentialsAsync(bool ignoreCooldown)
        {
            try { return await brokerHasCredentials(ignoreCooldown).ConfigureAwait(false); }
            catch (Exception x) when (x is not OperationCanceledException) { return false; }
        }

        if (circuit == BrandCircuit.Yc) return WriterTrust.Yc;
        if (!isStaff) return WriterTrust.Owner;
        if (await HasCredentialsAsync(false).ConfigureAwait(false)) return WriterTrust.StaffTrusted;
        if (!refreshIfUntrusted) return WriterTrust.StaffUntrusted;
        return await HasCredentialsAsync(true).ConfigureAwait(false) ? WriterTrust.StaffTrusted : WriterTrust.StaffUntrusted;
    }
}
