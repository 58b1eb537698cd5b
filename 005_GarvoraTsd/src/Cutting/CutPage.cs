namespace Garvora.Tsd.Cutting;

/// <summary>Network boundary for cutting; injectable for tests.</summary>
public interface ICuttingBackend
    {
    Task<TsdApiResult<CutBases>> BasesAsync();
    Task<TsdApiResult<CutPostResult>> PostAsync(CutDraft draft, CutAttempt attempt);
    }

/// <summary>
/// The cutting controller: bases loaded once, posting only when online, an attempt kept for an idempotent retry,
/// an editable draft and status messages.
/// </summary>
public sealed class CuttingController
    {
    readonly ICuttingBackend backend;
    readonly Func<bool> online;
    readonly Func<DateTimeOffset> clock;

    public CuttingController(ICuttingBackend backend, Func<bool> online, Func<DateTimeOffset>? clock = null)
        {
        this.backend = backend;
        this.online = online;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        Draft = CutDraft.Empty;
        }

    public event Action? Changed;

    public CutDraft Draft { get; private set; }
    public CutBases? Bases { get; private set; }
    public CutAttempt? Attempt { get; private set; }
    public CutMessage? Message { get; private set; }
    public bool Posting { get; private set; }

    /// <summary>Templates for the selected raw material.</summary>
    public IReadOnlyList<CutTemplate> Templates => Bases?.For(Draft.InputProductId) ?? Array.Empty<CutTemplate>();

    /// <summary>Currently active template, <c>null</c> in manual mode.</summary>
    public CutTemplate? Template => Draft.TemplateId is string id
        ? Bases?.Templates.FirstOrDefault(t => t.Id == id)
        : null;

    /// <summary>Load the bases; no-op if already loaded or we are offline. Error keeps existing basis.</summary>
    public async Task LoadBasesAsync()
    {
        // A failed load leaves Bases null, so a later call tries again.
        if (Bases is not null || !online()) return;
        if (await backend.BasesAsync().ConfigureAwait(false) is TsdApiResult<CutBases>.Ok ok)
        {
            Bases = ok.Value;
            Changed?.Invoke();
        }
    }

    /// <summary>Modify draft. Change invalidates the preserved attempt, so resending cannot be a duplicate operation under the old opId.</summary>
    public void Edit(Func<CutDraft, CutDraft> f)
    {
        var next = f(Draft);
        // An edit that yields an equal draft changes nothing, so the attempt and message survive.
        if (next.Equals(Draft)) return;
        Draft = next;
        // A changed draft must not reuse the old opId, so the next post creates a fresh attempt.
        Attempt = null;
        Message = null;
        Changed?.Invoke();
    }

    public void SetInput(string productId, string name, string unit) => Edit(d => d.WithInput(productId, name, unit));

    /// <summary>Sets the input qty, passing the current template to the draft.</summary>
    public void SetInputQty(double qty) => Edit(d => d.WithInputQty(qty, Template));

    /// <summary>Select template; <c>null</c> or an unknown id removes the template from the draft.
    /// Product info of the template's outputs comes from <c>info</c>, otherwise from the bases.</summary>
    public void PickTemplate(string? templateId, Func<string, CutProductInfo?>? info = null)
    {
        var tpl = templateId is not null
            ? Bases?.Templates.FirstOrDefault(t => t.Id == templateId)
            : null;
        if (tpl is null)
        {
            Edit(d => d.WithoutTemplate());
            return;
        }

        // The info callback takes priority. When it returns null, the bases' product table is
        // used.
        Edit(d => d.Apply(tpl, pid => info?.Invoke(pid) ?? Bases?.Products.GetValueOrDefault(pid)));
    }

    public void AddOutput(string productId, string name, string unit, double qty) => Edit(d => d.AddOutput(productId, name, unit, qty));

    /// <summary>Clear the draft and the attempt. <see cref="Bases"/> left intact.</summary>
    public void Reset()
    {
        // Message is not cleared here.
        Draft = CutDraft.Empty;
        Attempt = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Posts the draft. Locally invalid draft rejected without creating <see cref="Attempt"/>.
    /// At network failure attempt preserved: earlier opId stays intact for idempotent repost.
    /// Success clears draft and attempt.
    /// </summary>
    public async Task PostAsync(Func<string, string>? nameOf = null)
    {
        // A second call during a post is ignored, so only one request runs at a time.
        if (Posting) return;
        // A local problem or going offline stops posting before any attempt exists.
        if (Draft.Problem() is { } local)
        {
            Message = new CutMessage(CutMessageKind.Plan, local);
            Changed?.Invoke();
            return;
        }

        if (!online())
        {
            Message = new CutMessage(CutMessageKind.NeedsNetwork);
            Changed?.Invoke();
            return;
        }

        // An existing attempt is reused, which keeps the same opId and time for a retry after
        // failure.
        var attempt = Attempt ??= CutAttempt.New(clock());
        Posting = true;
        Message = null;
        Changed?.Invoke();
        TsdApiResult<CutPostResult> r;
        try
        {
            r = await backend.PostAsync(Draft, attempt).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { r = new TsdApiResult<CutPostResult>.Network(ex.Message); }

        Posting = false;
        Message = CuttingText.Outcome(r, nameOf);
        // Only success discards the draft and attempt. A server rejection keeps both.
        if (r is TsdApiResult<CutPostResult>.Ok)
        {
            Draft = CutDraft.Empty;
            Attempt = null;
        }

        Changed?.Invoke();
    }
    }
