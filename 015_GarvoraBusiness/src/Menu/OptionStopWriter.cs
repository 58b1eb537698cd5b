/*
 * Writes one option-stop edit into an item's canonical document through IOptionStopApi. WriteAsync
 * reads the canon, parses its stop pocket with OptionStops, and skips the write if the edit is
 * already reflected. Otherwise it sends a delta containing only optionStops and returns the pocket
 * with the edit applied locally. VerifyAsync re-reads the canon to report whether the edit landed,
 * returning null instead of throwing when it cannot read. Cancellation propagates out of both
 * methods.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Business.Menu;

/// <summary>Запись стопа не удалась; <see cref="Offline"/> — канон не прочитан.</summary>
public sealed class OptionStopWriteException : System.IO.IOException
{
    /// <summary>
    /// Offline is true only when reading the canon threw; a missing canon and a refused write leave
    /// it false.
    /// </summary>
    public OptionStopWriteException(string message, bool offline = false,
        System.Exception? inner = null) : base(message, inner) => Offline = offline;

    public bool Offline { get; }
}

/// <summary>Запись стопа: читает канон, пишет дельту и проверяет, легла ли правка.</summary>
public static class OptionStopWriter
{
    /// <returns>Карман после правки (или уже прочитанный, если правка в нём есть).</returns>
    public static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> WriteAsync(
        IOptionStopApi api, string itemId, string categoryId, OptionStopEdit edit,
        System.Threading.CancellationToken ct = default)
    {
        JsonObject? canon;
        try
        {
            canon = await api.LoadCanonAsync(itemId, ct).ConfigureAwait(false);
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            // Any read failure other than cancellation is wrapped as offline, keeping the original
            // exception as inner.
            throw new OptionStopWriteException("canon unreadable", offline: true, e);
        }
        // The read succeeded but returned no document, so this is not treated as offline.
        if (canon is null)
            throw new OptionStopWriteException("no canon");

        var stops = OptionStops.Parse(canon);
        // An edit already present means no write is sent, so repeating a call after a success is
        // harmless.
        if (OptionStops.Satisfied(stops, edit)) return stops;
        // A null categoryId is taken from the canon's own categoryId field.
        var categoryId_ = categoryId ?? Data.Wire.Str(canon["categoryId"]);
        if (!await api.WriteDeltaAsync(categoryId_, itemId, OptionStops.UpdatesOf(edit), ct).ConfigureAwait(false))
            throw new OptionStopWriteException("write refused");
        // The result is computed with Apply rather than re-read; VerifyAsync is the way to confirm
        // it on the server.
        return OptionStops.Apply(stops, edit);
    }


    /// <returns>Прочитанный карман и легла ли правка; null — канон не прочитан.</returns>
    public static async Task<(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Stops, bool Landed)?> VerifyAsync(
        IOptionStopApi api, string itemId, OptionStopEdit edit,
        CancellationToken ct = default)
    {
        try
        {
            JsonObject? canon = await api.LoadCanonAsync(itemId, ct).ConfigureAwait(false);
            // A null canon and a read failure both yield null, so callers cannot tell them apart.
            if (canon is null)
                return null;
            var stops = OptionStops.Parse(canon);
            // Landed is true when every location in the edit matches the pocket just read.
            return (stops, OptionStops.Satisfied(stops, edit));
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            return null;
        }
    }
}
