/*
 * Turns a command request that carries a V2 intent into a station-signed command, or returns null
 * so the caller can fall back to V1. Sign hands off to SignV2, which checks the command type, the
 * route, the station binding and session, and the body fields each operation needs, then asks the
 * station to sign. Each failed check goes through degrade, which returns null unless the intent
 * names staff or is required, in which case it throws StationRefusedException. Station and
 * autonomy errors from signing are rethrown as refusals that keep their code.
 */
namespace Garvora.Sync.Autonomy;

public sealed class PosStationCommandSigner(
    Func<PosStation?> station,
    PosV2Routes? routes = null) : IStationCommandSigner
{
    readonly Func<PosStation?> _station = station;
    readonly PosV2Routes _routes = routes ?? new PosV2Routes(true);

    /// <summary>
    /// Maps a binding issuer to a cloud name; any other issuer gives null, which SignV2 reports as
    /// "unknown_cloud".
    /// </summary>
    public static string? CloudOfIss(string iss) => iss switch
    {
        "garvora:aws" => "aws",
        "garvora:yc" => "yc",
        _ => null
    };

    public StationSigned? Sign(CommandRequest request, long seq, string operationId)
    {
        var intent = request.V2;
        if (intent is null) return null;
        try
        {
            return SignV2(request, intent, seq, operationId);
        }
        catch (StationRefusedException)
            when (intent.V1OnRefusal && intent.Staff is null && !intent.Required)
        {
            // A refusal becomes null only when the intent allows V1 on refusal, names no staff and
            // is not required. In that case degrade already returns null, so only the rethrown
            // signing errors reach here.
            return null;
        }
    }

    StationSigned? SignV2(
        CommandRequest request,
        V2Intent intent,
        long seq,
        string operationId)
    {
        var noV1 = intent.Staff is not null || intent.Required;
        // An "order.update" whose intent names an inner type passes the type check even when
        // "order.update" is in neither rights list.
        var staffIntent = request.Type == "order.update" && intent.Type is not null;
        StationSigned? degrade(string code) =>
            noV1 ? throw new StationRefusedException(code) : null;
        if (!Rights.PosOps.Contains(request.Type) &&
            !Rights.StaffActions.Contains(request.Type) &&
            !staffIntent) return degrade("unknown_type");
        if (!_routes.Signs(request.Route))
            return degrade(intent.Staff is null ? "v2_unavailable" : "route_not_v2");
        var station = _station();
        var binding = station?.Binding;
        var session = station?.Session;
        // For staff intents, a missing station also leaves binding null and reports
        // "not_provisioned". A bound station without a session reports "locked".
        if (station is null || binding is null || session is null)
            return degrade(intent.Staff is null
                ? "v2_unavailable"
                : binding is null ? "not_provisioned" : "locked");
        if (CloudOfIss(binding.Iss) is not { } cloud)
            return degrade("unknown_cloud");
        var innerType = intent.Type ?? request.Type;
        var body = intent.Body ?? new V2Body(request.PayloadJson);
        if (intent.Staff is null)
        {
            if (!Rights.PosOps.Contains(innerType)) return degrade("unknown_type");
            // Staff intents skip these body checks.
            if ((innerType == "order.refund.add" || innerType == "cash.out") &&
                body.AmountMinor is null) return degrade("v2_unavailable");
            if (innerType == "order.discount.set" && body.DiscountBp is null)
                return degrade("v2_unavailable");
        }
        PosSignedCommand signed;
        try
        {
            signed = station.SignCommand(
                new PosV2Request(
                    innerType,
                    intent.TargetKind,
                    intent.TargetId,
                    body,
                    request.Fact is not null || intent.Fact,
                    request.Deps,
                    request.BaseVersion,
                    intent.Staff),
                seq,
                operationId);
        }
        catch (PosStationException e)
        {
            throw new StationRefusedException(e.Code);
        }
        catch (AutonomyException e)
        {
            throw new StationRefusedException(e.Code);
        }
        var actor = signed.Signer;
        // A clock status that blocks intents is added to the end of the review list.
        IReadOnlyList<string> review =
            ClockStatuses.BlocksIntents(signed.ClockStatus)
                ? [.. signed.Review, signed.ClockStatus]
                : signed.Review;
        return new(
            signed.Wire,
            signed.CreatedAtMs,
            new CommandActor(
                cloud,
                binding.Brand,
                binding.OwnerId,
                actor.JournalSub,
                actor.RoleId.Length > 0 ? actor.RoleId : null),
            signed.Committed,
            review);
    }
}
