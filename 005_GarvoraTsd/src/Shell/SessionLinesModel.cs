using System.Globalization;
using Garvora.Scan;
using Garvora.Sync;

namespace Garvora.Tsd.Shell;

/// <summary>
/// The generic line session behind the operations that have no screen of their own: a scan
/// writes a line into the local session (opened on the first scan), the last line can be taken
/// back, and the session is submitted and then posted. The session journal is the source of
/// truth; the model keeps only the quantity text, the last message and the posting flag.
/// </summary>
public sealed class SessionLinesModel
{
    /// <summary>Every kind that works as a line session (one with a server session); the dedicated
    /// screens register over these.</summary>
    public static IReadOnlyList<TsdOperationKind> Kinds { get; } =
        Enum.GetValues<TsdOperationKind>().Where(k => k.Session()).ToList();

    private readonly TsdOperationContext _ctx;

    public SessionLinesModel(TsdOperationContext ctx)
    {
        _ctx = ctx;
        SessionId = ctx.SessionId;
    }

    public event Action? Changed;

    public string? SessionId { get; private set; }
    public string QtyText { get; set; } = "1";
    public SessionLinesMessage? Message { get; private set; }
    public bool Posting { get; private set; }

    public TsdLocalSession? Session => SessionId is null ? null : _ctx.Client.Session(_ctx.Who, SessionId);
    public TsdSessionStatus Status => Session?.StatusValue ?? TsdSessionStatus.Open;
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
    public IReadOnlyList<TsdLocalLine> Lines => SessionId is null ? [] : _ctx.Client.Lines(_ctx.Who, SessionId);
    public int LinesCount => Lines.Count;
    public bool AllowManualQty => _ctx.Settings.AllowManualQty;
    public bool CanUndo => !Closed && LinesCount > 0;
    public bool CanCancel => SessionId is not null && !Closed;
    public bool CanSubmit => SessionId is not null && Status == TsdSessionStatus.Open && LinesCount > 0;
    /// <summary>A submitted session is posted next.</summary>
    public bool ShowPost => Status == TsdSessionStatus.Submitted;

    /// <summary>Digits and one decimal separator; a comma is kept as typed.</summary>
    public static string FilterQty(string text)
    {
        var sb = new System.Text.StringBuilder();
        var sep = false;
        foreach (var c in text)
        {
            if (char.IsAsciiDigit(c)) sb.Append(c);
            else if (c is '.' or ',' && !sep) { sep = true; sb.Append(c); }
        }
        return sb.ToString();
    }

    /// <summary>The signed quantity with its unit, e.g. "+2 kg" or "−1".</summary>
    public static string QtyLabel(double qtyDelta, string? unit)
    {
        var n = Math.Abs(qtyDelta).ToString("0.###", CultureInfo.InvariantCulture);
        return (qtyDelta < 0 ? "−" : "+") + n + (string.IsNullOrEmpty(unit) ? "" : " " + unit);
    }

    /// <summary>The typed quantity where manual quantities are allowed and it is positive, else 1.</summary>
    private double TypedQty()
        => AllowManualQty && double.TryParse(QtyText.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var q) && q > 0
            ? q : 1;

    private async Task<string> EnsureSessionAsync()
        => SessionId ??= await _ctx.Client.OpenAsync(_ctx.Who, _ctx.Kind).ConfigureAwait(false);

    public async Task HandleScanAsync(ScanEvent e)
    {
        if (Closed) return;
        try
        {
            switch (_ctx.Resolve(e))
            {
                case CodeMatch.Product p:
                {
                    var sid = await EnsureSessionAsync().ConfigureAwait(false);
                    await _ctx.Client.AddLineAsync(_ctx.Who, sid, p.Item.Id, null, p.MarkingCode is null ? p.Qty ?? TypedQty() : 1,
                        p.Item.Name, p.Item.Unit, p.MarkingCode is { } m ? [m] : null).ConfigureAwait(false);
                    _ctx.Feedback(TsdScanEventClass.Ok);
                    Message = null;
                    break;
                }
                case CodeMatch.Unknown u:
                {
                    // The unknown code is still written, so the count is kept for later resolution.
                    var sid = await EnsureSessionAsync().ConfigureAwait(false);
                    await _ctx.Client.AddLineAsync(_ctx.Who, sid, null, u.Code, TypedQty(), u.Code).ConfigureAwait(false);
                    _ctx.Feedback(TsdScanEventClass.NotFound);
                    Message = new SessionLinesMessage(SessionLinesMessageKind.UnknownCode, u.Code, true);
                    break;
                }
                case CodeMatch.Ambiguous a:
                    _ctx.Feedback(TsdScanEventClass.Blocked);
                    Message = new SessionLinesMessage(SessionLinesMessageKind.SeveralProducts, string.Join(", ", a.Products.Select(x => x.Name)), true);
                    break;
                case CodeMatch.Label:
                    _ctx.Feedback(TsdScanEventClass.Blocked);
                    Message = new SessionLinesMessage(SessionLinesMessageKind.NotProductCode, null, true);
                    break;
                default:
                    _ctx.Feedback(TsdScanEventClass.Blocked);
                    Message = new SessionLinesMessage(SessionLinesMessageKind.BadScan, null, true);
                    break;
            }
        }
        catch (JournalWriteException ex) { Message = new SessionLinesMessage(SessionLinesMessageKind.Journal, ex.Message, true); }
        Changed?.Invoke();
    }

    public Task UndoAsync() => Guard(() => _ctx.Client.UndoLastAsync(_ctx.Who, SessionId!), CanUndo && SessionId is not null);

    public Task SubmitAsync() => Guard(() => _ctx.Client.SubmitAsync(_ctx.Who, SessionId!), CanSubmit);

    public Task CancelAsync() => Guard(() => _ctx.Client.CancelAsync(_ctx.Who, SessionId!), CanCancel);

    public async Task PostAsync()
    {
        if (Session is not { } s || Posting) return;
        Posting = true;
        Changed?.Invoke();
        try
        {
            Message = await _ctx.PostAsync(s).ConfigureAwait(false) switch
            {
                AwaitOutcome.Applied => new SessionLinesMessage(SessionLinesMessageKind.Posted),
                AwaitOutcome.Rejected r => new SessionLinesMessage(SessionLinesMessageKind.PostFailed, r.Code, true),
                AwaitOutcome.Pending => new SessionLinesMessage(SessionLinesMessageKind.PostNeedsNetwork, null, true),
                var other => new SessionLinesMessage(SessionLinesMessageKind.Journal, other.ToString(), true),
            };
        }
        finally
        {
            Posting = false;
            Changed?.Invoke();
        }
    }

    private async Task Guard(Func<Task> action, bool allowed)
    {
        if (!allowed) return;
        try { await action().ConfigureAwait(false); }
        catch (JournalWriteException ex) { Message = new SessionLinesMessage(SessionLinesMessageKind.Journal, ex.Message, true); }
        Changed?.Invoke();
    }
}
