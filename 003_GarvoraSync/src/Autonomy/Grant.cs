/*
 * Records describe a signed grant: the principal it names, device and role references, the
 * delegation block, and the grant's claims. Grant chooses its principal from Delegated, using the
 * local staff id when delegated and the sub otherwise, and takes its identity hash from the raw
 * signed bytes. Jws and Delegation have internal setters and start as null!, so they must be
 * assigned after construction before Hash or delegation data is read.
 */
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

// The principal named by a signed grant (kind + id).
public sealed record Person(string Kind, string Id)
{
    /// <summary>
    /// Both parts are empty, so Key for None is ":".
    /// </summary>
    public static readonly Person None = new("", "");
    public string Key => $"{Kind}:{Id}";
    /// <summary>
    /// Any Kind other than "localStaff" is written as a staff map with the id under "sub"; for
    /// example Person("staff", "u1") gives { kind: "staff", sub: "u1" }.
    /// </summary>
    public Dictionary<string, object> ToMap() => Kind == "localStaff"
        ? new(StringComparer.Ordinal) { ["kind"] = "localStaff", ["localStaffId"] = Id }
        : new(StringComparer.Ordinal) { ["kind"] = "staff", ["sub"] = Id };
}

public sealed record DeviceRef(string InstallationId, string Jkt, long DeviceEpoch)
{
    /// <summary>
    /// DeviceEpoch is stored as a boxed long in the object-valued map.
    /// </summary>
    public Dictionary<string, object> ToMap() => new(StringComparer.Ordinal)
    { ["installationId"] = InstallationId, ["jkt"] = Jkt, ["deviceEpoch"] = DeviceEpoch };
}
public sealed record RoleRef(string RoleId, long RoleVersion, string RightsHash);

public sealed record Delegation(EcJwk Jwk, ECParameters Pub, string Jkt,
    IReadOnlySet<string> Actions, IReadOnlyList<RoleRef> Roles, Rights Ceiling,
    IReadOnlyList<DeviceRef> Devices, bool AccountScope);

public sealed class Grant
{
    public required bool Delegated { get; init; }
    /// <summary>
    /// Reading Hash while this is still null throws a NullReferenceException from Jws.Raw.
    /// </summary>
    public Jws Jws { get; internal set; } = null!;
    public Delegation Delegation { get; internal set; } = null!;
    public required string Iss { get; init; }
    public required string Brand { get; init; }       // owner brand
    public required string OwnerId { get; init; }
    public required string LocationId { get; init; }
    public required string Sub { get; init; }
    public required string LocalStaffId { get; init; }
    public required long PersonGeneration { get; init; }
    public required string RoleId { get; init; }
    public required long RoleVersion { get; init; }
    public required Rights Rights { get; init; }
    public required string RightsHash { get; init; }
    public required string InstallationId { get; init; }
    public required long DeviceEpoch { get; init; }
    public required string Jkt { get; init; }
    public required long Iat { get; init; }
    public required long Nbf { get; init; }
    public required long Exp { get; init; }
    public required long SyncUntil { get; init; }
    public required string Jti { get; init; }
    /// <summary>
    /// A new Person is built on each read, so two reads compare equal by value but are different
    /// instances.
    /// </summary>
    public Person Person => Delegated ? new("localStaff", LocalStaffId)
        : new("staff", Sub);

    // Optional; "" when absent.
    public string StaffCreateOperationId { get; init; } = "";
    public string IssuanceEventHash { get; init; } = "";
    public string StaffRecordHash { get; init; } = "";
    public string ParentJti { get; init; } = "";
    public string ParentHash { get; init; } = "";

    // The grant's content hash = SHA-256 of its exact presented bytes (no canonicalization).
    public string Hash() => B64u.Sha256(Jws.Raw);
}

// One installed credential.
public sealed record RosterPerson(Person Person, long Generation, string Name, string RoleId,
    long RoleVersion, long PinVersion, bool Active);
