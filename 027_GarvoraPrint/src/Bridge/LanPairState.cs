using Garvora.Print;

namespace Garvora.Print.Bridge;

/// <summary>
/// The track-page self-pair view; no capability editors, exclusive choices
/// only (build scrub), token in no JSON.
/// </summary>
/// <param name="Busy">A request is in flight (discovery runs once a
/// second by design, so a sticky marker clears on a paired track mutation).
/// </param>
/// <param name="Confirm">The host, pin and fp pair-confirm view.</param>
/// <param name="Error">Pairing failure kind for the alert line.</param>
/// <param name="CertChanged">Re-confirm view plus which interfaces
/// the new cert's SAN covers.</param>
public sealed record LanPairState(bool Busy = false,
    LanPairPending Confirm = null,
    LanPairError? Error = null,
    LanCertChange CertChanged = null)
{
}
