using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
namespace Garvora.Sync.Autonomy;
/// <summary>
/// Outcome of one governed command.
/// </summary>
public sealed record CommandResult(bool Ok, string Code, IReadOnlyList<string> Review, IReadOnlyDictionary<string, object?>? Envelope = null, Grant? Actor = null, bool Authentic = false, DeviceCert? Station = null);
/// <summary>A delegated grant with its verified root ancestor.</summary>
public sealed record ActorChain(Grant Root, Grant Actor);
/// <summary>A proof of possession over a specific request context.</summary>
public sealed record DevicePop(EcJwk Jwk, string Jkt, IReadOnlyDictionary<string, object?> Payload);
internal sealed record RevocationFact(
    string Id,
    bool Cloud,
    long Version,
    Person Target,
    string Device,
    long Generation,
    string LocationId,
    string IssuerInst = "", long IssuerEpoch = 0, long IssuerSeq = 0,
    long DurablePos = -1) {
    /// <summary>True when this revocation's subject matches <paramref name="actor"/>.</summary>
    public bool Applies(Grant root, Grant actor, string locationId, string installationId, long deviceEpoch) {
        // An empty LocationId applies the entry at every location; otherwise the location must
        // match exactly.
        if (LocationId.Length > 0 && LocationId != locationId) return false;
        // A device-scoped entry overrides the person target and covers only installation epochs at
        // or below Generation, so with Generation 3 an installation at epoch 4 is not revoked.
        if (Device.Length > 0) return installationId == Device && deviceEpoch <= Generation;
        // "staff" is checked against the root grant and "localStaff" only against a delegated
        // actor; any other kind never applies.
        return Target.Kind switch {
            "staff" => root.Sub == Target.Id && root.PersonGeneration <= Generation,
            "localStaff" => actor.Delegated && actor.LocalStaffId == Target.Id && actor.PersonGeneration <= Generation,
            _ => false,
        };
    }
}
