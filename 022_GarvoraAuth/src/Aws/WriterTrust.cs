using Garvora.Core.Config;

namespace Garvora.Auth.Aws;

/// <summary>The writer-stamp trust tri-state.</summary>
public enum WriterTrust
{
    Owner,           // the owner's own client write
    StaffTrusted,    // staff with broker credentials — unlocks the actor tag
    /// <summary>
    /// Must never be mapped to Owner; callers use AllowsPrivilegedWrite to stop such writes.
    /// </summary>
    StaffUntrusted,  // staff without broker credentials — never falls back to owner
    Yc,              // YC-hosted contour
}

public static class WriterTrustResolver
{
    /// <summary>
    /// Whether the trust level lets a privileged write go out in any form — i.e. not
    /// StaffUntrusted.
    /// </summary>
    public static bool AllowsPrivilegedWrite(this WriterTrust t) => t != WriterTrust.StaffUntrusted;

    /// <summary>
    /// Decide the writer-stamp trust level for one upload. Owner writes and YC need no probe;
    /// staff probe the broker once, then once more ignoring the cooldown when refreshIfUntrusted.
    /// A failed probe reads as no credentials, so it fails toward untrusted, never toward owner.
    /// </summary>
    public static async Task<WriterTrust> ResolveAsync(
        BrandCircuit circuit, bool isStaff, bool refreshIfUntrusted, Func<bool, Task<bool>> brokerHasCredentials)
    {
        // YC is checked before the staff flag, so YC staff never probe the broker.
        if (circuit == BrandCircuit.Yc) return WriterTrust.Yc;
        if (!isStaff) return WriterTrust.Owner;
        async Task<bool> Probe(bool ignoreCooldown)
        {
            // Exceptions other than cancellation are swallowed and read as no credentials.
            try { return await brokerHasCredentials(ignoreCooldown).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { return false; }
        }
        // At most two probes: one that respects the cooldown, then one that ignores it.
        if (await Probe(false).ConfigureAwait(false)) return WriterTrust.StaffTrusted;
        if (!refreshIfUntrusted) return WriterTrust.StaffUntrusted;
        return await Probe(true).ConfigureAwait(false) ? WriterTrust.StaffTrusted : WriterTrust.StaffUntrusted;
    }
}
