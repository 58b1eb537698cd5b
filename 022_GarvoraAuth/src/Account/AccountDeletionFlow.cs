namespace Garvora.Auth.Account;

/// <summary>
/// The account-deletion flow: consequences, a recent re-auth (password, then the authenticator
/// code when asked), the request itself, and its persisted record that survives a restart. The
/// request goes out only with an id token whose <c>auth_time</c> is recent
/// (<see cref="RecentAuth.IsFresh"/>); an accepted request wipes the local session of its user.
/// </summary>
public sealed class AccountDeletionFlow(
    string app,
    Func<CancellationToken, Task<DeletionSession?>> session,
    Func<DeletionSession, IDeletionReauth> reauthFor,
    IAccountDeletionApi api,
    IDeletionRecordStore records,
    Func<DeletionRecord, Task> wipe,
    Func<Task> signOut,
    Func<long>? nowMs = null)
{
    /// <summary>The consequences text version the user acknowledged.</summary>
    public const string AckVersion = "1";

    private readonly Func<long> _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    private IDeletionReauth? _reauth;
    private string? _freshToken;

    public DeletionStage Stage { get; private set; }
    public DeletionSession? Session { get; private set; }
    public ReauthProblem? Problem { get; private set; }
    public AccountApiFailure? Failure { get; private set; }
    public DeletionRecord? Record => records.Load();
    public bool HasAcceptedRecord => records.Load()?.Accepted == true;

    /// <summary>Opens the flow on the current session's consequences; no session, no flow.</summary>
    public async Task BeginAsync(CancellationToken ct = default)
    {
        Session = await session(ct).ConfigureAwait(false);
        Stage = Session is null ? DeletionStage.None : DeletionStage.Consequences;
    }

    /// <summary>Consequences acknowledged: the re-auth step follows.</summary>
    public void Acknowledge()
    {
        if (Stage == DeletionStage.Consequences) Stage = DeletionStage.Reauth;
    }

    public Task<ReauthResult> ReauthAsync(string password, CancellationToken ct = default) =>
        StepAsync(r => r.PasswordAsync(Session!.Email ?? "", password, Session.Sub, ct));

    public Task<ReauthResult> CodeAsync(string code, CancellationToken ct = default) =>
        StepAsync(r => r.CodeAsync(code, Session!.Sub, ct));

    private async Task<ReauthResult> StepAsync(Func<IDeletionReauth, Task<ReauthResult>> step)
    {
        if (Session is null || Stage != DeletionStage.Reauth) return new ReauthResult.Failed(ReauthProblem.Unknown);
        _reauth ??= reauthFor(Session);
        var result = await step(_reauth).ConfigureAwait(false);
        Problem = result is ReauthResult.Failed f ? f.Problem : null;
        // A token that is not recent enough does not authorise the request.
        _freshToken = result is ReauthResult.Fresh fresh && RecentAuth.IsFresh(fresh.IdToken, _nowMs() / 1000) ? fresh.IdToken : null;
        return result;
    }

    /// <summary>Sends the deletion request with the re-auth's token. The record is saved before the
    /// call (its idempotency key makes a retry safe) and completed from the reply; an accepted
    /// request wipes the local session of its user.</summary>
    public async Task<bool> SubmitAsync(CancellationToken ct = default)
    {
        if (Session is not { } s || _freshToken is not { } token) return false;
        var scope = s.Kind == AccountKind.Owner ? DeletionScope.OwnedAccount : DeletionScope.SelfIdentity;
        var record = records.Load() is { Accepted: false } open && open.Sub == s.Sub
            ? open
            : new DeletionRecord(s.Circuit ?? "aws", s.Brand, s.ApiBase, s.Sub, scope, AckVersion, app,
                Guid.NewGuid().ToString("N"), _nowMs());
        records.Save(record);
        Stage = DeletionStage.Submitting;
        var reply = await api.CreateAsync(s.ApiBase, s.Brand, token, record.Scope, record.IdempotencyKey, AckVersion, app, ct)
            .ConfigureAwait(false);
        if (reply is not DeletionReply<DeletionAccepted>.Ok ok)
        {
            Failure = (reply as DeletionReply<DeletionAccepted>.Failed)?.Failure;
            Stage = DeletionStage.Reauth;
            return false;
        }
        var accepted = record with
        {
            DeletionId = ok.Value.DeletionId, StatusSecret = ok.Value.StatusSecret,
            ExpectedCompletionAt = ok.Value.ExpectedCompletionAt, Status = new DeletionStatus(ok.Value.State),
        };
        records.Save(accepted);
        Stage = DeletionStage.Status;
        if (_reauth is not null) await _reauth.DiscardAsync().ConfigureAwait(false);
        _freshToken = null;
        await wipe(accepted).ConfigureAwait(false);
        records.Save(accepted with { LocalWiped = true });
        return true;
    }

    /// <summary>A restored accepted request reopens on its status.</summary>
    public Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        if (!HasAcceptedRecord) return Task.FromResult(false);
        Stage = DeletionStage.Status;
        return Task.FromResult(true);
    }

    /// <summary>Takes a sign-out intent left for this session's user (it reopens the flow).</summary>
    public async Task<bool> TakeIntentAsync(CancellationToken ct = default)
    {
        if (await session(ct).ConfigureAwait(false) is not { } s) return false;
        if (!records.TakeIntent(s.Sub, s.Circuit ?? "aws", _nowMs())) return false;
        Session = s;
        Stage = DeletionStage.Consequences;
        return true;
    }

    /// <summary>Closes the flow, giving back any re-auth tokens.</summary>
    public async Task CancelAsync()
    {
        if (_reauth is not null) await _reauth.DiscardAsync().ConfigureAwait(false);
        _reauth = null;
        _freshToken = null;
        Stage = DeletionStage.None;
    }
}
