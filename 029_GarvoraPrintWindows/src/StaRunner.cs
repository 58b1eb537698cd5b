/*
 * Runs WPF work on one background STA thread. Callers queue delegates through Run and block until
 * they finish, so work runs one item at a time in queue order.
 */
using System.Collections.Concurrent;

namespace Garvora.Print.Windows;

/// <summary>
/// A dedicated STA thread that serializes WPF work.
/// </summary>
internal sealed class StaRunner : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _work = new();

    public StaRunner()
    {
        _thread = new Thread(() =>
        {
            // Drains the queue until CompleteAdding is called, then the thread exits.
            foreach (var work in _work.GetConsumingEnumerable()) work();
        }) { IsBackground = true, Name = "Garvora.Print text rasterizer" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public T Run<T>(Func<T> fn)
    {
        // Any STA caller, not only this runner's thread, runs inline, which also avoids deadlock
        // on re-entry.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return fn();
        var result = default(T)!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        _work.Add(() =>
        {
            try { result = fn(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        // Exceptions from fn are wrapped, with the original kept as the inner exception.
        if (error != null) throw new InvalidOperationException("text rasterizer failed", error);
        return result;
    }

    public void Dispose() => _work.CompleteAdding();
}
