using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;

namespace Garvora.Orders.Courier;

/// <summary>
/// Kurye adımları için tek taze-doküman el-sıkışması: yazmadan hemen önce sipariş
/// yeniden çekilir, koşul taze doküman üzerinde denetlenir; koşul tutmazsa yazılmaz
/// (Refused), tutarsa yazılır (Allowed).
/// </summary>
public sealed class HandoffGuard
{
    /// <summary>HandoffGuard.RunAsync'in sonucu. Allowed: yazma kuralı geçti ve taze
    /// doküman hâlâ uygun; Refused: koşul bayattı, dokunulmadı (UI yenileyip tekrar
    /// denetler).</summary>
    public abstract record Verdict<T>(OrderFile? Fresh)
    {
        public sealed record Allowed(T Value, OrderFile? Fresh) : Verdict<T>(Fresh);

        public sealed record Refused(OrderFile? Fresh) : Verdict<T>(Fresh);
    }

    // Taze siparişi çeken GET; başarısız olursa taze doküman yerine null kullanılır.
    private readonly Func<string, string, CancellationToken, Task<OrderFile>> fetch;

    public HandoffGuard(Func<string, string, CancellationToken, Task<OrderFile>> fetch)
    {
        this.fetch = fetch;
    }

    /// <summary>
    /// The allowed predicate runs on the fresh document or on null, so it must accept null and
    /// decide what a failed fetch means; write runs only after it returns true.
    /// </summary>
    public async Task<Verdict<T>> RunAsync<T>(
        string domain, string orderId,
        Func<OrderFile?, bool> allowed,
        Func<OrderFile?, Task<T>> write,
        CancellationToken ct = default)
    {
        OrderFile? fresh;
        try
        {
            // A cancellation requested through ct propagates; any other failure, including a
            // cancellation not from ct, becomes null.
            fresh = await this.fetch(domain, orderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // GET çekilemedi: koşul taze doküman olmadan (null) denetlenir
            fresh = null;
        }

        // A false result returns Refused and write is never called, so nothing is stored.
        if (!allowed(fresh))
        {
            return new Verdict<T>.Refused(fresh);
        }

        // Exceptions thrown by write are not caught here; they reach the caller, and no verdict is
        // produced.
        T result = await write(fresh);
        return new Verdict<T>.Allowed(result, fresh);
    }
}
