using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Print;

/// <summary>Queues print-document edits and flushes the queue in order; the write sends every un-landed edit, so a refusal never loses one.</summary>
public sealed class PosPrintDocsSync
{
    private PosPrintDocsWriter _writer;
    private PosPrintDocsPending _pending;

    /// <summary>One flush at a time, so two never write the same base twice.</summary>
    private readonly SemaphoreSlim _flush;

    /// <summary>Creates the sync over the writer and the queue file the caller resolves.</summary>
    public PosPrintDocsSync(PosPrintDocsWriter writer, PosPrintDocsPending pending)
    {
        _writer = writer;
        _pending = pending;
        _flush = new SemaphoreSlim(1, 1);
    }

    /// <summary>The offline queue, for the face to show and the status to be read from.</summary>
    public PosPrintDocsPending Pending => _pending;

    /// <summary>Queues an edit and tries to land it, so a refusal keeps it for a retry instead of losing it.</summary>
    public async Task<PrintDocsSave> SaveAsync(
        string key,
        string locationId,
        PrintDocsEdit edit,
        CancellationToken ct = default)
    {
        // A malformed edit would sit in the queue flushing as Invalid forever, clearing the Waiting badge.
        if (!edit.IsValid())
        {
            return new PrintDocsSave(PrintDocsSaveKind.Invalid);
        }

        // A reader never queues an edit, so Flush would keep failing Denied forever and the badge would say Waiting.
        if (PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, "SaveAsync"))
        {
            return new PrintDocsSave(PrintDocsSaveKind.Denied);
        }

        // The edit is queued before the flush, so a failed or cancelled flush still leaves it
        // stored.
        _pending.Add(locationId, edit);
        // The flush sends the whole queue, so the result covers older edits too.
        return await FlushAsync(key, locationId, ct).ConfigureAwait(false);
    }

    /// <summary>Drops every queued edit for the venue, under the flush lock so a running flush cannot re-apply one its snapshot still holds and put the reverted text back.</summary>
    public async Task DiscardAsync(string locationId, CancellationToken ct = default)
    {
        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _pending.Clear(locationId);
        }
        finally
        {
            _flush.Release();
        }
    }

    /// <summary>Saves the queued edits over the latest version, or marks them refused so the badge keeps saying so across a restart.</summary>
    public async Task<PrintDocsSave> FlushAsync(string key, string locationId, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _flush.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Edits that SaveAsync queues during the write are not in this snapshot.
            var edits = _pending.Get(locationId);
            if (edits.Count == 0)
            {
                return new PrintDocsSave(PrintDocsSaveKind.Unchanged);
            }

            var result = await _writer.SaveAsync(key, locationId, edits, ct).ConfigureAwait(false);

            // A landed write and a malformed queue both drop the edits; any other refusal keeps them.
            if (result.Done || result.Kind == PrintDocsSaveKind.Invalid)
            {
                // Only the sent count goes: with 3 sent and 1 queued meanwhile, that 1 stays.
                _pending.Drop(locationId, edits.Count);
            }
            else
            {
                // The result is kept with the edits so Status can read NoFile or Refused from it.
                _pending.SetLast(locationId, result.Kind);
            }

            return result;
        }
        finally
        {
            _flush.Release();
        }
    }
}
