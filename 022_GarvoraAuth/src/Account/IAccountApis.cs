/*
 * Interfaces for the account server calls: setting up an owner account for a brand, creating and
 * polling a deletion, and re-authenticating before a deletion.
 */
using Garvora.Core.Config;

namespace Garvora.Auth.Account;

public interface IAccountBootstrapApi
{
    Task<BootstrapOptions> OptionsAsync(BrandInfo target, BootstrapOptionsQuery query, CancellationToken ct = default);
    /// <summary>
    /// Starting and reading the setup state both need the signed-in id token, while fetching the
    /// options does not.
    /// </summary>
    Task<BootstrapReply> StartAsync(BrandInfo brand, string idToken, BootstrapInput input, string idempotencyKey, CancellationToken ct = default);
    Task<BootstrapReply> StateAsync(BrandInfo brand, string idToken, CancellationToken ct = default);
}

public interface IAccountDeletionApi
{
    Task<DeletionReply<DeletionAccepted>> CreateAsync(string apiBase, string brand, string idToken, DeletionScope scope, string idempotencyKey, string ackVersion, string app, CancellationToken ct = default);
    /// <summary>
    /// Creating a deletion uses the id token, but the status check takes its own DeletionStatusAuth
    /// value instead.
    /// </summary>
    Task<DeletionReply<DeletionStatus>> StatusAsync(string apiBase, string brand, string deletionId, DeletionStatusAuth auth, CancellationToken ct = default);
}

/// <summary>
/// Re-authentication before a deletion. `expectedSub` is the signed-in account's sub.
/// </summary>
public interface IDeletionReauth
{
    /// <summary>
    /// Each sign-in method takes the expected sub, so its result can be checked against the account
    /// that is being deleted.
    /// </summary>
    Task<ReauthResult> PasswordAsync(string email, string password, string expectedSub, CancellationToken ct = default);

    /// <summary>Completes an email-link sign-in with the emailed code.</summary>
    Task<ReauthResult> CodeAsync(string code, string expectedSub, CancellationToken ct = default);

    /// <summary>Aborts an in-flight email-link sign-in.</summary>
    Task DiscardAsync();
}
