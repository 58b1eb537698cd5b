/*
 * Runs marked-goods (marking code) handling inside one TSD session, holding the chosen UPD for
 * that session and checking scanned marking codes and SSCC boxes against it. The UPD choice is
 * kept in the marking store under the session id, or under a draft key before a session exists,
 * and it is re-read on Bind. Calls to the backend go through Safe, which turns exceptions into
 * network results. Offline checks come before every server call. Each scan is checked against the
 * registry first, then against the operation kind's rule.
 */
using Garvora.Scan.Classify;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Marking;

/// <summary>
/// Маркированная поставка внутри TSD-процесса: состояние УПД сессии, распознавание короба (SSCC),
/// сверка набранного с УПД.
/// </summary>
public sealed class MarkingController(
    TsdOperationKind kind,
    IMarkingBackend backend,
    IMarkingStore store,
    ISnapshotStore snapshot,
    string scope,
    Func<bool> online,
    IMarkingTexts? texts = null,
    TimeSpan? timeout = null) : IReceivingMarkingExtension
{
    /// <summary>
    /// When no text dictionary is passed in, the shared default instance is used.
    /// </summary>
    private readonly IMarkingTexts _t = texts ?? MarkingTextKeys.Instance;
    /// <summary>
    /// Caps how long RegistryAsync waits for the registry before it treats the code as not asked.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromMilliseconds(2500);

    public IMarkingStore Store => store;

    public TsdOperationKind Kind => kind;

    public IMarkingTexts Texts => _t;

    public string? Session { get; private set; }

    public UpdDoc? Upd { get; private set; }

    public event Action? Changed;

    /// <summary>Ключ хранилища: сессия, а до её появления — черновик.</summary>
    private string Key => Session ?? "_draft";

    /// <summary>
    /// Adopt runs before the lookup so the UPD link is read under the new session key; a null id
    /// makes Key fall back to the draft key.
    /// </summary>
    public void Bind(string? sessionId)
    {
        if (sessionId is not null)
            store.Adopt(sessionId);
        Session = sessionId;
        var updId = store.UpdOf(Key);
        // If the store has a UPD id but no saved copy of that document, Upd ends up null.
        Upd = updId is not null ? store.Upd(updId) : null;
        Changed?.Invoke();
    }

    public Task<TsdApiResult<IReadOnlyList<UpdHeader>>> LoadUpdsAsync()
    {
        // Offline, the backend is not called at all.
        if (!online())
            return Task.FromResult<TsdApiResult<IReadOnlyList<UpdHeader>>>(
                new TsdApiResult<IReadOnlyList<UpdHeader>>.Network("offline"));
        return Safe<IReadOnlyList<UpdHeader>>(backend.UpdsAsync);
    }

    /// <summary>Выбор УПД для сессии; без сети берётся сохранённая копия документа.</summary>
    public async Task<TsdApiResult<UpdDoc>> ChooseAsync(string? updId)
    {
        // A null id clears the choice and returns Ok with a null value, so callers must not
        // dereference Value in that case.
        if (updId is null)
        {
            store.SetUpd(Key, null);
            Upd = null;
            Changed?.Invoke();
            return new TsdApiResult<UpdDoc>.Ok(null!);
        }
        var fetched = online()
            ? await Safe(() => backend.UpdAsync(updId)).ConfigureAwait(false)
            : new TsdApiResult<UpdDoc>.Network("offline");
        // Any non-Ok fetch falls back to the stored copy: offline with a saved document still
        // yields Ok.
        var doc = (fetched as TsdApiResult<UpdDoc>.Ok)?.Value ?? store.Upd(updId);
        if (doc is null)
            return fetched.Map(d => d);
        // Only a document fresh from the server is written back; a stored copy is not rewritten.
        if (fetched is TsdApiResult<UpdDoc>.Ok)
            store.PutUpd(doc);
        store.SetUpd(Key, updId);
        Upd = doc;
        Changed?.Invoke();
        return new TsdApiResult<UpdDoc>.Ok(doc);
    }

    public UpdReconcile? Reconcile(IEnumerable<string> sessionCodes)
    {
        var upd = Upd;
        // With no UPD chosen there is nothing to reconcile, so the result is null rather than
        // empty.
        if (upd is null)
            return null;
        return MarkingRules.Reconcile(upd, sessionCodes);
    }

    /// <summary>Запрос кода в реестре с ограничением по времени; без сети или по таймауту — «не спрашивали».</summary>
    public async Task<Registry> RegistryAsync(string code)
    {
        if (!online())
            return new Registry(false, null);
        var call = Safe(() => backend.CodesAsync(MarkingRules.QueryForms(code)));
        // The call keeps running after a timeout, but its result is dropped; Result is read only
        // once the call has won the race and finished.
        if (await Task.WhenAny(call, Task.Delay(_timeout)).ConfigureAwait(false) == call
            && call.Result is TsdApiResult<IReadOnlyList<RegistryCode>>.Ok ok)
            return new Registry(true, MarkingRules.StatusOf(code, ok.Value));
        return new Registry(false, null);
    }

    public string Text(MarkingVerdictKind k) => _t.Verdict(k);

    public async Task<Judgement> JudgeAsync(string code, bool incomplete)
    {
        var reg = await RegistryAsync(code).ConfigureAwait(false);
        return new Judgement(VerdictKind(code, incomplete, reg), MarkingRules.RecordForm(code, reg.Row, Upd));
    }

    private MarkingVerdictKind VerdictKind(string code, bool incomplete, Registry reg)
    {
        // Write-off, return and aggregation share one rule, and only that rule sees whether the
        // registry was asked. Receipt and any other kind fall to the default, which checks against
        // the UPD identities.
        switch (kind)
        {
            case TsdOperationKind.Writeoff:
            case TsdOperationKind.Return:
            case TsdOperationKind.MarkingAggregate:
                return MarkingRules.Writeoff(incomplete, reg.Row, reg.Asked);
            case TsdOperationKind.MarkingIntroduce:
                return MarkingRules.Introduce(incomplete, reg.Row);
            default:
                return MarkingRules.Receipt(code, incomplete, Upd?.Identities, reg.Row);
        }
    }

    public async Task<ReceivingMarkingVerdict?> VerdictAsync(TsdProduct product, ScanClass scan, string code)
    {
        var judgement = await JudgeAsync(code, scan.Incomplete ?? false).ConfigureAwait(false);
        var recorded = judgement.Code != code ? judgement.Code : null;
        // Null means nothing to report: the verdict is the enum default and the record form equals
        // the scanned code.
        if (judgement.Kind == default && recorded is null)
            return null;
        return new ReceivingMarkingVerdict(MarkingVerdictKinds.Event(judgement.Kind), Text(judgement.Kind),
                                           MarkingVerdictKinds.Block(judgement.Kind), recorded);
    }

    /// <summary>Раскрытие короба на сервере; при отказе — текст причины.</summary>
    public async Task<(BoxInfo?, string?)> ExpandAsync(string sscc)
    {
        if (!online())
            return (null, _t.NeedNetwork);
        var result = await Safe(() => backend.ExpandAsync(sscc)).ConfigureAwait(false);
        switch (result)
        {
            case TsdApiResult<BoxInfo>.Ok ok:
                return (ok.Value, null);
            case TsdApiResult<BoxInfo>.Failed failed:
            {
                // A server error name in the body takes priority over the status code.
                var error = MarkingParse.ErrorOf(failed.Body) ?? failed.Code;
                var text = error switch
                {
                    "aggregate_unknown" => _t.BoxUnknown(sscc),
                    "aggregate_disaggregated" => _t.BoxDisaggregated(sscc),
                    _ => _t.BoxFailed(error)
                };
                return (null, text);
            }
            case TsdApiResult<BoxInfo>.Network:
                return (null, _t.NeedNetwork);
            // Any other result kind is shown as an authorization failure.
            default:
                return (null, _t.BoxFailed("unauthorized"));
        }
    }

    /// <summary>Единственный товар набора кодов; если коды разных товаров или товар не найден — <c>null</c>.</summary>
    public TsdProduct? ProductOf(IEnumerable<RegistryCode> codes)
    {
        // Takes the identity, skips its first two characters and keeps up to character 16. For
        // example, a 20-character identity gives characters 2 through 15, which is 14 characters.
        // An identity shorter than two characters is used unchanged.
        static string Gtin(string cis)
        {
            var identity = MarkingRules.Identity(cis);
            if (identity.Length < 2)
                return identity;
            return identity.Substring(2, Math.Min(identity.Length, 16) - 2);
        }

        string? id = null;
        foreach (var c in codes)
        {
            // A product id from the registry wins. Otherwise the GTIN, or one cut from the CIS, is
            // turned into barcode candidates that must all point to one product.
            var product = (c.ProductId is { } productId ? snapshot.Product(scope, productId) : null)
                          ?? SingleProduct(snapshot.ProductsByCodes(scope,
                              CodeResolver.BarcodeCandidates(c.Gtin ?? Gtin(c.Cis))));
            if (product is null)
                return null;
            // Codes from two different products make the whole set fail.
            if (id is not null && id != product.Id)
                return null;
            id = product.Id;
        }
        // An empty set returns null, which ExpandBoxAsync reports as a mixed box.
        return id is not null ? snapshot.Product(scope, id) : null;
    }

    /// <summary>Короб по SSCC: раскрытие на сервере, отбор КМ по УПД, один товар на короб.</summary>
    public async Task<ReceivingBox?> ExpandBoxAsync(ScanClass scan)
    {
        var (box, error) = await ExpandAsync(scan.Sscc ?? scan.Code).ConfigureAwait(false);
        if (box is null)
            return new ReceivingBox(scan.Sscc ?? scan.Code, "", [], error!, TsdScanEventClass.Blocked);

        // The checks run in order: already accepted, then one product, then codes missing from the
        // UPD, then skipped codes. So a box with both problems is reported only as not in the UPD.
        var accept = MarkingRules.BoxReceipt(box, Upd?.Identities);
        if (accept.AlreadyAccepted)
            return new ReceivingBox(box.Sscc, "", [], Texts.BoxAccepted(box.Sscc), TsdScanEventClass.MarkingTaken);
        var codes = box.Codes.Where(c => accept.Accept.Contains(c.Cis)).ToList();
        var product = ProductOf(codes);
        if (product is null)
            return new ReceivingBox(box.Sscc, "", [], Texts.BoxMixed(box.Sscc), TsdScanEventClass.Blocked);
        if (accept.NotInUpd > 0)
            return new ReceivingBox(box.Sscc, product.Id, accept.Accept, Texts.BoxNotInUpd(box.Sscc, accept.NotInUpd),
                                    TsdScanEventClass.MarkingWrong);
        if (accept.Skipped > 0)
            return new ReceivingBox(box.Sscc, product.Id, accept.Accept, Texts.BoxSkipped(box.Sscc, accept.Skipped),
                                    TsdScanEventClass.MarkingTaken);
        return new ReceivingBox(box.Sscc, product.Id, accept.Accept, null, TsdScanEventClass.Ok);
    }

    /// <summary>
    /// Every non-Ok result, failures included, becomes null.
    /// </summary>
    public async Task<PostedMarking?> PostedMarkingAsync(string sessionId) =>
        (await Safe(() => backend.PostedMarkingAsync(sessionId)).ConfigureAwait(false)
            as TsdApiResult<PostedMarking>.Ok)?.Value;

    /// <summary>Сбой вызова бэкенда превращается в сетевой результат; отмена и нехватка памяти идут дальше.</summary>
    private static async Task<TsdApiResult<T>> Safe<T>(Func<Task<TsdApiResult<T>>> f)
    {
        try
        {
            return await f().ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException && e is not OutOfMemoryException)
        {
            // The exception message goes into the Network result, so the caller sees a failure
            // instead of an exception.
            return new TsdApiResult<T>.Network(e.Message);
        }
    }

    internal static TsdProduct? SingleProduct(IReadOnlyList<TsdProduct> list)
    {
        // An empty list or more than one distinct id gives null; duplicates of one id return the
        // first entry.
        if (list.Select(x => x.Id).Distinct().ToList().Count != 1)
            return null;
        return list[0];
    }

    /// <summary>
    /// Asked false means the registry was not reached (offline or timed out); Row is only
    /// meaningful when Asked is true.
    /// </summary>
    public sealed record Registry(bool Asked, RegistryCode? Row);

    public sealed record Judgement(MarkingVerdictKind Kind, string Code);
}
