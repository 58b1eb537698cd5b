using System.Runtime.CompilerServices;
using Garvora.Scan;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// Проверка цен: карточка на экране, очередь из скана в офлайне.
/// </summary>
public sealed class PriceCheckController : LookupControllerBase
{
    public PriceCheckController(LookupEnv env) : base(env) { }

    /// <summary>Карточка на экране; null до первого скана.</summary>
    public CheckResult? Result { get; private set; }

    /// <summary>Запрос идёт — тот же код, что пришёл; экран одного режима.</summary>
    public string? Loading { get; private set; }

    public UnknownPanelModel? Unknown { get; private set; }

    private void SetResult(CheckResult? r)
    {
        Result = r;
        Unknown = r is CheckResult.Unknown u ? new UnknownPanelModel(u, Env) : null;
    }

    /// <summary>Один скан; при открытой дополнительной панели пропускается.</summary>
    public async Task OnScanAsync(ScanEvent e)
    {
        // Экран одного режима: скан, пришедший под дополнительной панелью,
        // не меняет карточку под ней — иначе панель узнала бы о «другом» товаре.
        if (Sub != null) return;
        var cls = e.Classify(Env.ClassifyOptions());
        // Loading is raised before the await, so the screen shows the pending code while the check
        // runs; Notice from the previous scan is cleared here.
        Loading = cls.Code;
        Notice = null;
        Raise();
        var r = await Env.Logic.CheckAsync(cls, Env.Online(), Env.Meta());
        Loading = null;
        SetResult(r);
        switch (r)
        {
            case CheckResult.Found:
                Env.Feedback(TsdScanEventClass.Ok);
                break;
            case CheckResult.Unknown u:
                Env.Feedback(TsdScanEventClass.NotFound);
                // Only an offline unknown is queued; an online unknown just opens the panel.
                // Notice is set after Update, so the final Raise carries it.
                if (u.Offline) { Update(s => s.Enqueue(u.Code)); Notice = new LookupNotice(LookupNoticeKind.QueuedForLater); }
                break;
            case CheckResult.Failed f:
                Env.Feedback(TsdScanEventClass.Blocked);
                // The failure reason travels in the notice; the trailing true, as for other
                // blocking outcomes, marks it as an error-style notice.
                Notice = new LookupNotice(LookupNoticeKind.LookupFailed, f.Reason, true);
                break;
            default:
                Env.Feedback(TsdScanEventClass.Blocked);
                break;
        }
        Raise();
    }

    public override async Task OnCreatedAsync(string code, CatalogOutcome.Done done)
    {
        await base.OnCreatedAsync(code, done);
        // After the base handler closes the panel, the code is checked again as a manual scan, so
        // the card shows the product just created or attached instead of the stale unknown card.
        await RecheckAsync(code);
    }

    public override async Task OnAttachedAsync(string code, CatalogOutcome.Done done)
    {
        await base.OnAttachedAsync(code, done);
        await RecheckAsync(code);
    }

    private async Task RecheckAsync(string code)
    {
        var cls = new ScanEvent(code, null, ScanSource.Manual, 0).Classify(Env.ClassifyOptions());
        SetResult(await Env.Logic.CheckAsync(cls, Env.Online(), Env.Meta()));
        Raise();
    }

    public void Discard(string code)
    {
        // The card is cleared before Update raises Changed, so the view never shows an unknown
        // card for a code already dequeued.
        SetResult(null);
        Update(s => s.Dequeue(code));
    }

    public void PickPending(string code)
    {
        // A queued code opens as unknown with the offline flag false, so picking it from the queue
        // does not enqueue it again.
        SetResult(new CheckResult.Unknown(code, null, true, false));
        Raise();
    }
}
