using Garvora.Core.Net;

namespace Garvora.Auth.Orders;

/// <summary>Результат одного опроса списка.</summary>
public abstract record OrdersLiveResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Fresh and NotModified
    /// are the only possible results.
    /// </summary>
    private OrdersLiveResult() { } // варианты — Fresh/NotModified ниже

    /// <summary>Полный снимок с etag и разобранным <c>denied</c>.</summary>
    public sealed record Fresh(string Etag, string OrdersText, IReadOnlyList<string> DeniedLocations)
        : OrdersLiveResult;

    /// <summary>Etag не изменился.</summary>
    public sealed record NotModified(string Etag) : OrdersLiveResult;
}

/// <summary>
/// Ошибка чтения списка заказов: HTTP-статус и код ошибки сервера.
/// </summary>
public sealed class OrdersListException : IOException
{
    public OrdersListException(int status, string? code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// The HTTP status of the failed request.
    /// </summary>
    public int Status { get; }
    public string? Code { get; }
}
