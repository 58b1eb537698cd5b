/*
 * Records an install outcome, with code and bundle version defaulting when omitted.
 */
namespace Garvora.Sync.Autonomy
{
    public sealed record PosInstallResult(bool Installed, string Code = "", long BundleVersion = 0);
}
