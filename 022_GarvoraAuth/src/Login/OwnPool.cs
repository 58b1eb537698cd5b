using Garvora.Core.Models;

namespace Garvora.Auth.Login;

/// A user pool and app client pair that this program owns.
public sealed record OwnPool(string UserPoolId, string ClientId)
{
    public static readonly OwnPool Board = new OwnPool("<BOARD_USER_POOL_ID>", "<BOARD_CLIENT_ID>");
    public static readonly OwnPool LegacyBoard = new OwnPool("<LEGACY_BOARD_USER_POOL_ID>", "<LEGACY_BOARD_CLIENT_ID>");

    /// True when the session was issued by this pool to this client.
    public bool Owns(QrSession s)
    {
        // Both ids must match, so a session from this pool that was issued to another app client
        // is not owned.
        return s.UserPoolId == UserPoolId && s.ClientId == ClientId;
    }
}
