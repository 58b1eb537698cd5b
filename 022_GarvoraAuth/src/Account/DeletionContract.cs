using System.Text.Json.Nodes;

namespace Garvora.Auth.Account;

/// <summary>
/// Detailed account-deletion status.
/// </summary>
public sealed record DeletionStatus(
    DeletionState State,
    string? CompletedAt,
    IReadOnlyDictionary<string, bool> Checkpoints,
    IReadOnlyList<string> RetainedCategories,
    string RefundStatus
) {
    /// <summary>Starts a status shell before a successful status call has populated checkpoints.</summary>
    public DeletionStatus(DeletionState state) : this(state, null, new Dictionary<string, bool>(),
        Array.Empty<string>(), "none") { }

    /// <summary>Wire form of the status.</summary>
    public JsonObject ToJson() {
        // Checkpoints are copied key by key into a fresh JSON object, so the output does not share
        // the record's dictionary.
        var cp = new JsonObject();
        // An empty dictionary, as the single-argument constructor supplies, gives an empty
        // checkpoints object.
        foreach (var (k, v) in Checkpoints) cp[k] = v;
        // The completedAt key is always present. When CompletedAt is absent it is written as an
        // explicit JSON null.
        return new JsonObject {
            ["state"] = State.Wire(),
            ["completedAt"] = CompletedAt,
            ["checkpoints"] = cp,
            ["retainedCategories"] = new JsonArray(RetainedCategories.Select(c => JsonValue.Create(c)).ToArray()),
            ["refundStatus"] = RefundStatus,
        };
    }
}

/// <summary>Typed outcome of a deletion call.</summary>
public abstract record DeletionReply<T> {
    /// <summary>
    /// The private constructor closes the hierarchy: only the nested Ok and Failed records can
    /// derive, so a switch over those two covers every reply.
    /// </summary>
    private DeletionReply() { }
    /// <summary>Successful server response.</summary>
    public sealed record Ok(T Value) : DeletionReply<T>;
    /// <summary>Failed call.</summary>
    public sealed record Failed(AccountApiFailure Failure) : DeletionReply<T>;
}

/// <summary>Initial deletion request response. The status secret is kept out of <see cref="ToString"/>.</summary>
public sealed record DeletionAccepted(
    string DeletionId, DeletionState State, string ExpectedCompletionAt, string? StatusSecret
) {
    /// <inheritdoc />
    public override string ToString() => $"DeletionAccepted({DeletionId}, {State}, {ExpectedCompletionAt})";
}

/// <summary>Deletion enum to the wire-compatible token.</summary>
public static class DeletionScopes {
    /// <summary>Scope to its wire token.</summary>
    public static string Wire(this DeletionScope s) => s == DeletionScope.OwnedAccount
        ? "owned_account" : "self_identity";
    /// <summary>Wire token to scope; unknown tokens give null.</summary>
    public static DeletionScope? Of(string wire) => wire switch {
        "owned_account" => DeletionScope.OwnedAccount,
        "self_identity" => DeletionScope.SelfIdentity,
        _ => null,
    };
}

/// <summary>Deletion lifecycle token to enum mapping. Unknown values are `null` rather than guessed.</summary>
public static class DeletionStates {
    /// <summary>State to its wire token.</summary>
    public static string Wire(this DeletionState s) => s switch {
        DeletionState.Accepted => "accepted",
        DeletionState.InProgress => "in_progress",
        DeletionState.Stalled => "stalled",
        _ => "completed",
    };
    /// <summary>Inverse mapping; unknown tokens give null.</summary>
    public static DeletionState? Of(string wire) => wire switch {
        "accepted" => DeletionState.Accepted,
        "in_progress" => DeletionState.InProgress,
        "stalled" => DeletionState.Stalled,
        "completed" => DeletionState.Completed,
        _ => null,
    };
}
