using System;

namespace Garvora.Tsd;

/// <summary>Net-agnostic admin TSD fetch outcome.
/// 401 → <see cref="Unauthorized"/> (relogin) · 403 → <c>Failed(status:403)</c> (wrong role) · else mapped.</summary>
public abstract record TsdApiResult<T>
{
    /// <summary>
    /// The private constructor limits subclasses to the four nested records, so a switch over them
    /// is closed.
    /// </summary>
    private TsdApiResult() { }
    public sealed record Ok(T Value) : TsdApiResult<T>;
    /// <summary>Server answered non-2xx (incl. 403, app has no HTTP exceptions) or an unparsable 2xx body.
    /// Equality compares status and code only.</summary>
    public sealed record Failed(int Status, string Code, string? Body = null) : TsdApiResult<T>
    {
        /// <summary>
        /// The body is left out so two failures with the same status and code compare equal even
        /// when the server text differs.
        /// </summary>
        public bool Equals(Failed? other) => other is not null && Status == other.Status && Code == other.Code;
        public override int GetHashCode() => HashCode.Combine(Status, Code);
    }
    /// <summary>No route / connect fail / timeout / 408 / 429 / 5xx: treated as offline.</summary>
    public sealed record Network(string Error) : TsdApiResult<T>;
    public sealed record Unauthorized : TsdApiResult<T>;

    public T? ValueOrDefault => this is Ok o ? o.Value : default;
    public bool IsOk => this is Ok;

    /// <summary>
    /// Any case that is not Ok, Failed or Network falls to Unauthorized, so a new case must be
    /// added here before the default arm.
    /// </summary>
    public TsdApiResult<TOut> Map<TOut>(Func<T, TOut> f) => this switch
    {
        Ok o => new TsdApiResult<TOut>.Ok(f(o.Value)),
        Failed x => new TsdApiResult<TOut>.Failed(x.Status, x.Code, x.Body),
        Network x => new TsdApiResult<TOut>.Network(x.Error),
        _ => new TsdApiResult<TOut>.Unauthorized(),
    };
}
