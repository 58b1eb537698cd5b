using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    /// <summary>
    /// A cancellable background task whose token source is disposed once the task has finished after being retired;
    /// <paramref name="onDisposed"/> runs exactly once, after the source is disposed.
    /// </summary>
    private sealed class BackgroundJob(CancellationTokenSource cts, Action onDisposed)
    {
        private readonly Lock _gate = new();
        private Task? _task;
        private bool _retired;
        private int _retiring;
        private int _disposed;

        /// <summary>
        /// Read once at construction so callers never touch the source after it is disposed.
        /// </summary>
        public CancellationToken Token { get; } = cts.Token;

        public void Attach(Task task)
        {
            bool retired;
            lock (_gate)
            {
                _task = task;
                retired = _retired;
            }
            // Retire ran before a task was attached, so disposal is scheduled here instead.
            if (retired)
            {
                DisposeAfter(task);
            }
        }

        public void Retire()
        {
            // Only the first call cancels and schedules disposal; later calls return without
            // touching the source.
            if (Interlocked.Exchange(ref _retiring, 1) != 0)
            {
                return;
            }
            cts.Cancel();
            Task? task;
            // Attach and Retire each read the other's field under the same lock, so whichever runs
            // second calls DisposeAfter; the source is never disposed while the task can still use
            // its token.
            lock (_gate)
            {
                _retired = true;
                task = _task;
            }
            if (task is not null)
            {
                DisposeAfter(task);
            }
        }

        /// <summary>
        /// CancellationToken.None makes the continuation run however the task ends; the static
        /// lambda takes this as state rather than capturing it.
        /// </summary>
        private void DisposeAfter(Task task) =>
            task.ContinueWith(
                static (_, state) => ((BackgroundJob)state!).DisposeSource(),
                this,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        private void DisposeSource()
        {
            // Guards against a second DisposeAfter, so the source is disposed and onDisposed
            // called only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            cts.Dispose();
            onDisposed();
        }
    }

    /// <summary>
    /// A closed restaurant sale: its receipt lines, subtotal, service fee, tip and receipt total, the stored-value
    /// tender and the fiscal details.
    /// </summary>
    internal sealed record RestClose(IReadOnlyList<ReceiptItemInput> Items, double Subtotal, double ServiceFee, double Tip, double ReceiptTotal, StoredValueTender StoredValue, RestSaleFiscal Fiscal);

    /// <summary>The menu as shown, remembered together with the raw menu, names and locale it was built from.</summary>
    private sealed record ShownMenuMemo(CdnMenu Raw, MenuNames Names, string Locale, CdnMenu Shown);

    /// <summary>A tile's name edited for a locale, keyed by its dictionary name.</summary>
    private sealed record TileEdit(string Name, string Locale, string DictName);

    /// <summary>Runs <paramref name="done"/> once, on the first dispose.</summary>
    private sealed class Detach(Action done) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                done();
            }
        }
    }

}
