using Garvora.Tsd;

namespace Garvora.Tsd.Receiving;

public static class ReceivingLines
{
    /// <summary>Событие строки; превышение плана при политике block даёт null.</summary>
    public static LocalEvent? Check(ReceivingLineDraft d, IReadOnlyDictionary<string, double> plan,
        IReadOnlyDictionary<string, double> fact, bool blind, string overPlanPolicy)
    {
        // A substitute is measured against the plan of the product it stands in for.
        var ev = ReceivingMath.LocalEventFor(plan, fact, d.SubstituteFor ?? d.Product.Id, d.Qty, blind);
        // Null tells the caller to refuse the line; any other policy keeps OverPlan as a warning.
        return ev == LocalEvent.OverPlan && overPlanPolicy == "block"
            ? null
            : ev;
    }

    /// <summary>Сигнал экрана: просроченная партия важнее прочего, затем лишнее и превышение плана.</summary>
    public static TsdScanEventClass Feedback(ReceivingLineDraft d, LocalEvent ev, DateOnly? today = null) =>
        d.Batch is { } b && BatchRules.Expired(b.Expiry, today) ? TsdScanEventClass.Expired
        : ev == LocalEvent.Extra ? TsdScanEventClass.Extra
        : ev == LocalEvent.OverPlan ? TsdScanEventClass.OverPlan
        : TsdScanEventClass.Ok;

    /// <summary>Открытая сессия, иначе новая сессия приёмки. Возвращает её Id.</summary>
    public static async Task<string> EnsureSessionAsync(
        TsdSessionClient client, TsdSessionClient.Who who, string? sessionId = null)
    {
        // A given session Id is reused as is; its state is not checked here.
        return sessionId
            ?? await client.OpenAsync(who, TsdOperationKind.Receipt).ConfigureAwait(false);
    }

    /// <summary>Пишет одну строку в сессию. Возвращает Id операции строки.</summary>
    public static async Task<string> WriteAsync(
        TsdSessionClient client, TsdSessionClient.Who who, string sessionId, ReceivingLineDraft d)
    {
        // The line op Id is created before sending, so the caller can refer to the line by it.
        var draft = client.NewLine(who, d.Product.Id, null, d.Qty, d.Product.Unit, d.CodeList, d.Extra());
        // The product name is sent keyed by the line op Id.
        await client.AddLinesAsync(who, sessionId, [draft], new Dictionary<string, string> { [draft.LineOpId] = d.Product.Name })
            .ConfigureAwait(false);
        return draft.LineOpId;
    }
}
