namespace Garvora.Auth.Account;

/// <summary>
/// The caller's authorization to read a deletion status. <see cref="Bearer"/>
/// is an Authentication ID Token; <see cref="StatusSecret"/> is the opaque
/// secret issued with the deletion. Send exactly one.
/// </summary>
public abstract record DeletionStatusAuth
{
    /// <summary>
    /// The private constructor means only the nested Bearer and StatusSecret records can derive,
    /// and both are sealed. So the Header switch never reaches its empty-string arm; that arm only
    /// satisfies exhaustiveness.
    /// </summary>
    private DeletionStatusAuth() { }

    /// <summary>
    /// The <c>Authorization</c> header value this proof is sent as: an
    /// Authentication ID Token as the <c>Bearer</c> scheme and the
    /// status secret as the dedicated <c>StatusSecret</c> scheme.
    /// </summary>
    internal string Header => this switch
    {
        Bearer b => "Bearer " + b.IdToken,
        StatusSecret s => "StatusSecret " + s.Secret,
        _ => "",
    };

    /// <summary>An Authentication ID Token proving the owner.</summary>
    public sealed record Bearer(string IdToken) : DeletionStatusAuth
    {
        /// <inheritdoc />
        public override string ToString() => "Bearer(…)";
    }

    /// <summary>The deletion status URL's opaque secret.</summary>
    public sealed record StatusSecret(string Secret) : DeletionStatusAuth
    {
        /// <inheritdoc />
        public override string ToString() => "StatusSecret(…)";
    }
}
