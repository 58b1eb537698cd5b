using System;
using Garvora.Print;
using Garvora.Print.Windows;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Print;

/// <summary>
/// Printer module entry — owned by WIN-12 (tsd-printer). Registers the
/// "printer" operation screen and a shared <see cref="PrintRuntime"/>
/// built from the WindowsPrint factory.
///
/// The runtime is created lazily on first use and shared by all contexts
/// in the same process. Test hosts can hand a pre-built runtime via
/// <see cref="TsdPrint.Use"/> before invoking any panels.
/// </summary>
[TsdUiModule]
public static class PrintModule
{
    /// <summary>Owner token of the printer operation.</summary>
    public const string Owner = "WIN-12 · tsd-printer";

    /// <summary>Registers the printer operation on a TSD registry.</summary>
    public static void Register(OperationRegistry registry)
    {
        registry.RegisterPanel(
            id: "printer",
            owner: Owner,
            create: ctx =>
            {
                // Every panel built from this registration shares the process-wide runtime.
                var runtime = TsdPrint.For(ctx.Runtime);
                return new PrinterPanel(ctx, runtime);
            });
    }
}

/// <summary>
/// Lazy singleton that builds (or borrows) a <see cref="PrintRuntime"/>
/// for the active TSD context. The runtime is built from the context's
/// layout root and station id and shared per process.
/// </summary>
public static class TsdPrint
{
    private static readonly object Lock = new();
    private static PrintRuntime? _rt;

    /// <summary>
    /// Returns the shared runtime, building it on first call from
    /// <paramref name="runtime"/>'s layout root + station id. Subsequent
    /// calls return the same instance even across TSD contexts in the same
    /// process.
    /// </summary>
    public static PrintRuntime For(TsdRuntime runtime)
    {
        lock (Lock)
        {
            // Only the first caller's layout root and station id are ever used; later contexts get
            // this same runtime regardless of their own values.
            if (_rt is null)
            {
                // Building and starting both happen inside the lock, so no concurrent caller can
                // see a runtime that is not yet started.
                var rt = WindowsPrint.CreateRuntime(runtime.Layout.Root, runtime.StationId);
                // If Start throws, _rt stays unassigned, so the next call builds and starts a
                // new runtime.
                rt.Start();
                _rt = rt;
            }
            return _rt;
        }
    }

    /// <summary>
    /// Test hook — install a pre-built runtime before any panel runs.
    /// Has no effect if a runtime is already in place.
    /// </summary>
    public static void Use(PrintRuntime rt)
    {
        lock (Lock)
        {
            // A runtime installed here is never passed to Start, so it is returned exactly as
            // supplied; the first installed runtime wins.
            _rt ??= rt;
        }
    }
}
