using Garvora.Auth.Tokens;

namespace Garvora.Auth.Sessions
{

    /// <summary>
    /// The single result an additional credential can carry.
    /// </summary>
    public abstract record AdditionalCredential
    {
        /// <summary>The e-mail's own password.</summary>
        public sealed record Password(string Email, string Secret) : AdditionalCredential
        {
            /// <summary>
            /// Replaces the record's generated ToString, which would print both Email and Secret,
            /// so logs show neither.
            /// </summary>
            public override string ToString() => "Password(email=***, secret=***)";
        }

        /// <summary>Tokens already obtained from a provider.</summary>
        public sealed record Tokens(AuthTokens Value) : AdditionalCredential
        {
            public override string ToString() => $"Tokens({Value})";
        }
    }

}
