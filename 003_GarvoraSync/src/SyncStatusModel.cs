/*
 * Bindable view model for the sync screens, wrapping a SyncRuntime. The constructor captures the
 * current SynchronizationContext and starts a background loop that follows runtime status updates.
 * The loop reloads the queue while items are shown or the status is not idle. Commands await
 * runtime calls and then reload, and every property write goes through Post so that
 * PropertyChanged fires on the captured context. Dispose cancels the loop.
 */
using System.ComponentModel;

namespace Garvora.Sync;

/// <summary>
/// Observable state behind the sync screens. Talks to the runtime and keeps the
/// queue fresh; the UI reads bindable properties and calls Async commands.
/// </summary>
public sealed class SyncStatusModel : INotifyPropertyChanged, IDisposable
{
    private readonly SyncRuntime _runtime;
    private readonly SynchronizationContext? _context;
    private readonly CancellationTokenSource _cts = new();
    private SyncStatus _status;
    private IReadOnlyList<SyncQueueItem> _items = [];
    private string? _notice;

    public SyncStatusModel(SyncRuntime runtime, SyncStrings strings)
    {
        _runtime = runtime;
        Strings = strings;
        // If the model is constructed off a UI thread this is null, and updates then run inline on
        // whichever thread completes them.
        _context = SynchronizationContext.Current;
        _status = runtime.Status;
        // Fire-and-forget; the loop ends when Dispose cancels _cts.
        _ = FollowAsync(_cts.Token);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SyncStrings Strings { get; }

    /// <summary>
    /// Changing Status also raises Banner and BannerVisible, because both are computed from
    /// _status.
    /// </summary>
    public SyncStatus Status { get => _status; private set => Set(ref _status, value, nameof(Status), nameof(Banner), nameof(BannerVisible)); }

    public IReadOnlyList<SyncQueueItem> Items { get => _items; private set => Set(ref _items, value, nameof(Items)); }

    public string? Notice { get => _notice; set => Set(ref _notice, value, nameof(Notice)); }

    public SyncBanner? Banner => SyncBanner.From(_status, Strings);

    public bool BannerVisible => Banner != null;

    public async Task ReloadAsync()
    {
        var items = await _runtime.QueueAsync().ConfigureAwait(false);
        Post(() => Items = items);
    }

    public async Task CancelAsync(SyncQueueItem item)
    {
        var cancelled = await _runtime.CancelAsync(item.OperationId).ConfigureAwait(false);
        // Notice is cleared when the runtime reports that nothing was cancelled.
        Post(() => Notice = cancelled.Count > 0 ? Strings.SendCancelled : null);
        await ReloadAsync().ConfigureAwait(false);
    }

    public async Task AcknowledgeAsync(SyncQueueItem item)
    {
        await _runtime.AcknowledgeAsync(item).ConfigureAwait(false);
        await ReloadAsync().ConfigureAwait(false);
    }

    public async Task RetryAsync(SyncQueueItem item)
    {
        await _runtime.RetryAsync(item.OperationId).ConfigureAwait(false);
        await ReloadAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A single item fills the CheckingPayment template with n fixed at 1; any other kind falls
    /// back to the failure label.
    /// </summary>
    public string StateText(SyncQueueItem item) => item.Kind switch
    {
        SyncQueueKind.Waiting or SyncQueueKind.Confirming => Strings.EditPending,
        SyncQueueKind.CheckingPayment => Strings.Count(Strings.CheckingPayment, 1),
        _ => Strings.NotSentLabel,
    };

    public string DiscardConfirmText(SyncQueueItem item)
        => Strings.DiscardConfirm.Replace("{order}", item.Label, StringComparison.Ordinal);

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    private async Task FollowAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var status in _runtime.StatusUpdates(ct).ConfigureAwait(false))
            {
                Post(() => Status = status);
                // Reloading is skipped only when the shown queue is empty and the runtime is idle.
                if (_items.Count > 0 || !status.IsIdle)
                    await ReloadAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Post(Action a)
    {
        // Runs inline when there is no captured context or the code is already on it. Otherwise
        // the action is queued, so a property may change after the awaiting command has returned.
        if (_context == null || SynchronizationContext.Current == _context) a();
        else _context.Post(_ => a(), null);
    }

    private void Set<T>(ref T field, T value, params string[] names)
    {
        // Equal values raise no notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
