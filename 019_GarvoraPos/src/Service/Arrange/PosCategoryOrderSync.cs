/*
 * Buffers category-order edits per location and pushes them through the writer. SaveAsync
 * validates and gate-checks a change, appends it to the local buffer, then runs FlushAsync.
 * FlushAsync and DiscardAsync share one semaphore, so a flush and a discard never overlap. Edits
 * stay buffered after an unsuccessful upload and leave only when the outcome is done or invalid.
 */
namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// The category-order Save: edits are buffered locally and flushed, so none are lost.
/// </summary>
public sealed class PosCategoryOrderSync
{
    private readonly PosCategoryOrderWriter _writer;
    private readonly PosCategoryOrderLocal _local;
    /// <summary>
    /// Single-slot gate: at most one flush or discard runs at a time, across all locations.
    /// </summary>
    private readonly SemaphoreSlim _flush = new(1, 1);

    public PosCategoryOrderSync(PosCategoryOrderWriter writer, PosCategoryOrderLocal local)
    {
        _writer = writer;
        _local = local;
    }

    public PosCategoryOrderLocal Local => _local;

    /// <summary>Buffers the reorder and then flushes the buffered edits.</summary>
    public async Task<CategoryOrderSave> SaveAsync(
        string key,
        string locationId,
        CategoryOrderChange change,
        CancellationToken ct = default)
    {
        if (!change.IsValid)
        {
            return new CategoryOrderSave(CategoryOrderSaveKind.Invalid);
        }

        if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.SettingsFile, nameof(SaveAsync)))
        {
            return new CategoryOrderSave(CategoryOrderSaveKind.Denied);
        }

        // Buffered before the flush, so the edit stays in _local even when the upload does not
        // land.
        _local.Add(locationId, change);
        return await FlushAsync(key, locationId, ct).ConfigureAwait(false);
    }

    public async Task<CategoryOrderSave> FlushAsync(
        string key,
        string locationId,
        CancellationToken ct = default)
    {
        if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.SettingsFile, nameof(FlushAsync)))
        {
            return new CategoryOrderSave(CategoryOrderSaveKind.Denied);
        }

        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var edits = _local.Edits(locationId);
            // An empty buffer, such as a second flush after the first already drained it, needs no
            // upload.
            if (edits.Count == 0)
            {
                return new CategoryOrderSave(CategoryOrderSaveKind.Unchanged);
            }

            var outcome = await _writer.SaveAsync(key, locationId, edits, ct).ConfigureAwait(false);
            if (outcome.Done || outcome.Kind == CategoryOrderSaveKind.Invalid)
            {
                // Removes only as many edits as were sent; an Invalid batch is dropped too, so it
                // is not sent again on the next flush.
                _local.Drop(locationId, edits.Count);
            }
            else
            {
                // Any other outcome keeps the edits for a later flush and records its kind for the
                // location.
                _local.SetLast(locationId, outcome.Kind);
            }

            return outcome;
        }
        finally
        {
            _flush.Release();
        }
    }

    /// <summary>Discards the unflushed edits.</summary>
    public async Task DiscardAsync(string locationId, CancellationToken ct = default)
    {
        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _local.ClearEdits(locationId);
        }
        finally
        {
            _flush.Release();
        }
    }
}
