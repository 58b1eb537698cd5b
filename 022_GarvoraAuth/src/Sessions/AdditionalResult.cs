using Garvora.Auth.Contour;

namespace Garvora.Auth.Sessions
{

    /// <summary>
    /// The single outcome of any additional sign-in / sign-up step.
    /// </summary>
    public abstract record AdditionalResult
    {

        /// <summary>The one <see cref="ContourSession"/> the step produced.</summary>
        public sealed record Accepted(ContourSession Session) : AdditionalResult;

        /// <summary>The authenticated person has no account yet.</summary>
        public sealed record NoAccount : AdditionalResult;

        /// <summary>That Contour's sign-in must continue in the app.</summary>
        public sealed record NeedsSignIn(NeedsSignInReason Reason) : AdditionalResult;

        /// <summary>A linkable account exists; carries only the e-mail and its
        /// attached ticket — never a token.</summary>
        public sealed record LinkRequired(string Email, string Ticket) : AdditionalResult
        {
            /// <summary>
            /// Masks Email and Ticket; the record's generated ToString would otherwise print both
            /// into any log or interpolated string.
            /// </summary>
            public override string ToString() => "LinkRequired(email=***, ticket=***)";
        }

        /// <summary>The requesting device is a different person — never a link,
        /// never a replacement.</summary>
        ///
        /// <remarks>
        /// Carries <see cref="Why"/>. Distinct from <see cref="NotAllowed"/>
        /// (group policy).
        /// </remarks>
        ///
        public sealed record OtherPerson(PersonaMismatch Why) : AdditionalResult
        {
            /// <summary>
            /// A constant on the type rather than a property, so it takes no part in the record's
            /// equality or ToString; only Why does.
            /// </summary>
            public const string Code = "other_person";
        }

        /// <summary>A non-Main Contour's sign-up on an identity that already has a
        /// main session.</summary>
        public sealed record AlreadyMain : AdditionalResult;

        /// <summary>A non-Main Contour's sign-up on an identity with NO main session —
        /// nothing stored, nothing silently created under this Contour.</summary>
        public sealed record NoMainSession : AdditionalResult;

        /// <summary>Permanently not allowed (e.g., group policy).</summary>
        public sealed record NotAllowed : AdditionalResult;

        /// <summary>Not retryable.</summary>
        public sealed record Error(string Code) : AdditionalResult;
    }

}
