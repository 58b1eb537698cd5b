/*
 * Holds the shell slot key for the home screen's expiry entry.
 */
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Batches;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Shell;

public static class TsdShellSlots
{
    public const string HomeExpiry = "home.expiry";
}
