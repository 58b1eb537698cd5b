/*
 * Reacts to a pending task link by bringing the shell to the tasks panel, switching warehouse
 * first when the link names another one. Shell Phase or Screen changes and TsdTaskPush arrivals
 * both call Kick. Kick moves to the synchronization context captured at construction and starts
 * RunAsync, which runs one StepAsync at a time and repeats it when more kicks arrive meanwhile.
 * Dispose unhooks both events, including the static Arrived event, which would otherwise keep this
 * instance reachable.
 */
using System.ComponentModel;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Tasks;

/// <summary>Відкриває панель завдань за отриманим посиланням, за потреби спершу обравши склад.</summary>
public sealed class TsdTaskLinkEffect : IDisposable
{
    private readonly TsdShellController _shell;
    /// <summary>
    /// Null when constructed without a current context; in that case steps start on whichever
    /// thread raised the event.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    private bool _running;
    private bool _again;

    public TsdTaskLinkEffect(TsdShellController shell)
    {
        _shell = shell;
        _ui = SynchronizationContext.Current;
        _shell.PropertyChanged += OnShell;
        TsdTaskPush.Arrived += OnArrived;
    }

    private void OnShell(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Phase" or "Screen") Kick();
    }

    private void OnArrived(TsdTaskLink link) => Kick();

    private void Kick()
    {
        // When already on the captured context, or when none was captured, RunAsync starts
        // directly. Its task is discarded, so exceptions from it are not observed here.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            _ = RunAsync();
            return;
        }
        _ui.Post(state => _ = RunAsync(), null);
    }

    public async Task RunAsync()
    {
        // A kick during a running pass only sets _again, so the loop makes one more pass instead
        // of running steps concurrently. This relies on every call arriving on the one context.
        if (_running)
        {
            _again = true;
            return;
        }
        _running = true;
        try
        {
            do
            {
                // Cleared before the step, so kicks that arrive during it are not lost.
                _again = false;
                await StepAsync();
            } while (_again);
        }
        finally
        {
            _running = false;
        }
    }

    private async Task StepAsync()
    {
        var link = TsdTaskPush.Pending;
        if (link is null) return;
        // Without a registered tasks panel the link cannot be shown, so it is consumed to stop
        // further attempts.
        if (_shell.Registry.Panel("tasks") is null)
        {
            TsdTaskPush.Consume();
            return;
        }
        switch (_shell.Phase)
        {
            case TsdPhase.Ready ready:
                // If the link names no warehouse or the current one, the panel opens directly.
                if (link.WarehouseId is null || link.WarehouseId == ready.Warehouse.Id)
                {
                    _shell.OpenPanel("tasks");
                    return;
                }
                // Otherwise the warehouse is looked up through the API. A failed call or an
                // unknown id falls back to opening the panel in the current warehouse.
                var target = await _shell.Runtime.Api.WarehousesAsync(CancellationToken.None)
                    is TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok ok
                    ? ok.Value.FirstOrDefault(w => w.Id == link.WarehouseId)
                    : null;
                if (target is not null) await _shell.PickWarehouseAsync(target);
                else _shell.OpenPanel("tasks");
                return;
            case TsdPhase.PickWarehouse pick:
                // While a warehouse is being chosen, a link naming one from the offered list picks
                // it. Otherwise nothing happens and the link stays pending for a later kick.
                var match = pick.Warehouses.FirstOrDefault(w => w.Id == link.WarehouseId);
                if (match is not null) await _shell.PickWarehouseAsync(match);
                return;
        }
    }

    public void Dispose()
    {
        _shell.PropertyChanged -= OnShell;
        TsdTaskPush.Arrived -= OnArrived;
    }
}
