/*
 * Builds a list of scanned codes. Each scan is classified, resolved against the catalog snapshot,
 * and written through Update, which saves the collect state and raises Changed. Unknown codes are
 * also queued so they can be created or attached later; the create and attach outcomes close the
 * unknown card before the base class resolves the code. ToSessionAsync opens a server session and
 * sends the list as line drafts.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// Сбор кодов в список: скан, количество, очередь неизвестных кодов и перенос
/// списка в сессию. Компонент оставляет здесь только вёрстку.
/// </summary>
public sealed class CollectController : LookupControllerBase
{
    /// <summary>Виды перемещения, для которых одного кода мало.</summary>
    public static readonly IReadOnlyList<TsdOperationKind> SessionKinds = [TsdOperationKind.Receipt, TsdOperationKind.Writeoff, TsdOperationKind.Return];

    public CollectController(LookupEnv env) : base(env) { }

    /// <summary>Карточка на экране: неизвестный код или запрос с того же устройства.</summary>
    public UnknownPanelModel? Unknown { get; private set; }

    /// <summary>Один скан; при открытой дополнительной панели пропускается.</summary>
    public void OnScan(ScanEvent e)
    {
        // A scan that arrives while a create or attach panel is open is ignored entirely, with no
        // feedback and no Changed event.
        if (Sub != null) return;
        var c = e.Classify(Env.ClassifyOptions());
        var now = Env.Clock();
        switch (CodeResolver.Resolve(Env.Snapshot, Env.Scope, c))
        {
            case CodeMatch.Product p:
                Notice = null;
                Update(s =>
                {
                    // Uses the product's stored barcode that equals the scanned code, or the
                    // scanned code itself when none matches. Quantity comes from the code when it
                    // carries one, otherwise 1.
                    var barcode = p.Item.Barcodes.FirstOrDefault(b => b == c.Code) ?? c.Code;
                    return s.Add(barcode, p.Qty ?? 1, p.Item.Id, p.Item.Name, p.Item.Unit, now);
                });
                Env.Feedback(TsdScanEventClass.Ok);
                return;
            case CodeMatch.Ambiguous a:
                // The raw code is still added as an unresolved line with quantity 1, but unlike an
                // unknown code it is not queued.
                Notice = new LookupNotice(LookupNoticeKind.SeveralProducts, string.Join(", ", a.Products.Select(p => p.Name)), true);
                Update(s => s.Add(c.Code, 1, null, null, null, now));
                Env.Feedback(TsdScanEventClass.Blocked);
                return;
            case CodeMatch.Unknown:
                // The list line and the queue entry both use the normalized global code, not the
                // raw scanned code.
                var code = PriceCheckLogic.GlobalCode(c);
                Notice = new LookupNotice(LookupNoticeKind.UnknownCode, code, true);
                Update(s => s.Add(code, 1, null, null, null, now).Enqueue(code));
                Env.Feedback(TsdScanEventClass.NotFound);
                return;
            // Label and bad-scan cases only break, so the single Raise below fires. The cases
            // above return because Update has already raised.
            case CodeMatch.Label:
                Notice = new LookupNotice(LookupNoticeKind.NotProductCode, null, true);
                Env.Feedback(TsdScanEventClass.Blocked);
                break;
            default:
                Notice = new LookupNotice(LookupNoticeKind.BadScan, null, true);
                Env.Feedback(TsdScanEventClass.Blocked);
                break;
        }
        Raise();
    }

    /// <summary>
    /// A code not yet in the list starts from 0, so Increment passes 1 to SetQty and Decrement
    /// passes -1.
    /// </summary>
    public void Increment(string code)
        => Update(s => s.SetQty(code, (s.Entries.FirstOrDefault(e => e.Code == code)?.Qty ?? 0) + 1));

    public void Decrement(string code)
        => Update(s => s.SetQty(code, (s.Entries.FirstOrDefault(e => e.Code == code)?.Qty ?? 0) - 1));

    public void Remove(string code) => Update(s => s.Remove(code));

    public void ClearList() => Update(s => s.Clear());

    public void OpenUnknown(string code, bool fromQueue = false)
    {
        // The card is marked offline only when it is opened directly rather than from the queue,
        // and the device is offline.
        Unknown = new UnknownPanelModel(new CheckResult.Unknown(code, null, true, !fromQueue && !Env.Online()), Env);
        Raise();
    }

    public void CloseUnknown()
    {
        Unknown = null;
        Raise();
    }

    public void Discard(string code)
    {
        Unknown = null;
        // The code is removed from the unknown queue and from the list.
        Update(s => s.Dequeue(code).Remove(code));
    }

    public override async Task OnCreatedAsync(string code, CatalogOutcome.Done done)
    {
        // Clearing the card first means the single Changed raised by the base class already shows
        // it closed.
        Unknown = null;
        await base.OnCreatedAsync(code, done);
    }

    public override async Task OnAttachedAsync(string code, CatalogOutcome.Done done)
    {
        Unknown = null;
        await base.OnAttachedAsync(code, done);
    }

    /// <summary>Серверный снимок когда есть, в противном случае все виды перемещения.</summary>
    public IReadOnlyList<TsdOperationKind> AvailableSessionKinds()
    {
        IReadOnlyDictionary<TsdOperationKind, TsdServerAvailability>? ops = Env.Meta()?.Operations;
        // With no metadata, all three kinds are kept. A kind missing from the dictionary gives
        // null, which is not false, so only kinds explicitly disabled are dropped.
        return [.. SessionKinds.Where(k => ops is null || ops.GetValueOrDefault(k)?.Enabled != false)];
    }

    public async Task<string> ToSessionAsync(TsdSessionClient client, TsdSessionClient.Who who, TsdOperationKind kind)
    {
        var id = await client.OpenAsync(who, kind);
        var drafts = State.ToLineDrafts(who, Env.Clock(), () => Uuid7.Generate(Env.Clock()));
        // For an empty list the session is still opened, no lines are sent, and the notice reports
        // "0".
        if (drafts.Count > 0)
            await client.AddLinesAsync(who, id, drafts, State.LineNames(drafts));
        Notice = new LookupNotice(LookupNoticeKind.SessionCreated, drafts.Count.ToString(CultureInfo.InvariantCulture));
        Raise();
        return id;
    }
}
