/*
 * Defines the string codes the v2 autonomy checks report, grouped by the kind of check, plus
 * separate review markers and clock-source values. Codes reach callers through
 * AutonomyException.Of: StrictJson does this with AmbiguousJson and Jcs with NoncanonicalJson.
 * Every value is a lowercase snake_case string. Several constant names differ from their text, so
 * search by value as well as by name. Changing a value changes the text that every consumer
 * receives.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>
/// Canonical machine codes for the v2 verification path.
/// </summary>
public static class AutonomyCodes
{
    // JWS envelope / header
    public const string Malformed = "malformed";
    /// <summary>
    /// Raised by StrictJson for every strict-parse violation: bad UTF-8, duplicate keys, fractions
    /// or exponents, integers outside the safe range, excess depth or trailing bytes.
    /// </summary>
    public const string AmbiguousJson = "ambiguous_json";
    /// <summary>
    /// Raised by Jcs.ParseCanonical when the input parses strictly but its bytes differ from the
    /// canonical re-serialization.
    /// </summary>
    public const string NoncanonicalJson = "noncanonical_json";
    public const string BadAlg = "bad_alg";
    public const string BadTyp = "bad_typ";
    public const string UnknownKid = "unknown_kid";
    public const string KeyRetired = "key_retired";
    public const string BadKey = "bad_key";
    public const string BadSignature = "bad_signature";
    /// <summary>
    /// The name is shortened but the value spells out bad_signature_encoding.
    /// </summary>
    public const string BadSigEncoding = "bad_signature_encoding";

    // claims / binding
    public const string WrongIssuer = "wrong_issuer";
    public const string WrongAudience = "wrong_audience";
    public const string UnsupportedVersion = "unsupported_version";
    public const string UnknownField = "unknown_field";
    public const string BadClaims = "bad_claims";
    public const string UnknownType = "unknown_type";
    public const string BadJkt = "bad_jkt";
    public const string BadWindow = "bad_window";
    public const string WrongBrand = "wrong_brand";
    public const string WrongOwner = "wrong_owner";
    public const string WrongLocation = "wrong_location";

    // time
    public const string NotYetValid = "not_yet_valid";
    public const string Expired = "expired";
    public const string Rollback = "rollback";
    public const string BadPolicy = "bad_policy";

    // station grant / delegation / commands
    public const string WrongDeviceKey = "wrong_device_key";
    public const string ScopeMismatch = "scope_mismatch";
    public const string ActorMismatch = "actor_mismatch";
    public const string DeviceMismatch = "device_mismatch";
    public const string ChainMismatch = "chain_mismatch";
    public const string PayloadMismatch = "payload_mismatch";
    public const string CreatedInFuture = "created_in_future";
    public const string CreatedAfterExp = "created_after_exp";
    public const string SyncWindowClosed = "sync_window_closed";

    // revocation
    public const string Revoked = "revoked";
    public const string RevocationOrderUnknown = "revocation_order_unknown";

    // rights
    public const string NoRight = "no_right";
    public const string DeviceRole = "device_role";
    public const string UnknownOp = "unknown_op";
    /// <summary>
    /// The value is wildcard_forbidden, not wildcard.
    /// </summary>
    public const string Wildcard = "wildcard_forbidden";

    // offline grant / roster
    public const string BadRightsHash = "bad_rights_hash";
    public const string BadRoster = "bad_roster";

    // delegation
    public const string DepthExceeded = "depth_exceeded";
    public const string DelegationNotGranted = "delegation_not_granted";
    /// <summary>
    /// The value spells out bad_delegation_signature.
    /// </summary>
    public const string BadDelegationSig = "bad_delegation_signature";
    public const string RightsWidened = "rights_widened";
    public const string RoleVersionUnknown = "role_version_unknown";
    public const string DeviceNotAllowed = "device_not_allowed";
    public const string ChildAfterParentExp = "child_after_parent_exp";
    public const string ChildOutlivesParent = "child_outlives_parent";
    public const string ParentMismatch = "parent_mismatch";
    public const string BadIssuanceProof = "bad_issuance_proof";

    // redeem
    public const string IssuanceMismatch = "issuance_mismatch";
    public const string CannotRevokeOwner = "cannot_revoke_owner";
    public const string ScopeExceeded = "scope_exceeded";
    public const string TargetAboveCeiling = "target_above_ceiling";

    // offline PIN envelope / KDF guards
    public const string PinFormat = "pin_format";
    public const string PinMismatch = "pin_mismatch";
    public const string KdfUnsupported = "kdf_unsupported";
    /// <summary>
    /// The value is kdf_params_weak.
    /// </summary>
    public const string KdfWeak = "kdf_params_weak";
}

/// <summary>Durable review markers.</summary>
public static class AutonomyReview
{
    public const string RightsExceededFact = "rights_exceeded_fact";
    /// <summary>
    /// Holds the same text as AutonomyCodes.RevocationOrderUnknown, so the two constants compare
    /// equal as strings.
    /// </summary>
    public const string RevocationOrderUnknown = "revocation_order_unknown";
}

/// <summary>Clock trust source values.</summary>
public static class ClockSources
{
    /// <summary>
    /// Four plain string values with no ordering between them.
    /// </summary>
    public const string Cloud = "cloud";
    public const string Bridge = "bridge";
    public const string Peer = "peer";
    public const string Human = "human";
}
