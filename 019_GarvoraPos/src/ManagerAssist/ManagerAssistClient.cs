namespace Garvora.Pos.ManagerAssist;

/// <summary>
/// Read the roster, tag a few people, post one message. The lock makes the cooldown and the
/// in-flight flag one decision: two overlapping calls - or a second press landing while the
/// first POST is still open - cannot both pass it.
/// </summary>
public sealed class ManagerAssistClient
{
    private readonly object _gate = new();
    private readonly TimeProvider _time;

    private AssistPorts _ports;
    private Func<bool> _online;
    private DateTimeOffset? _sentAt;
    private bool _busy;

    public ManagerAssistClient(AssistPorts ports, Func<bool> online, TimeProvider? time = null)
    {
        _ports = ports;
        _online = online;
        _time = time ?? TimeProvider.System;
    }

    public bool Busy { get { lock (_gate) return _busy; } }
    public bool CoolingDown
    {
        get { lock (_gate) return _sentAt is { } t && _time.GetUtcNow() - t < ManagerAssistLogic.Cooldown; }
    }

    /// <param name="locationId">The location the terminal is signed in to.</param>
    /// <param name="place">The menu button's place, raw - the message does the naming.</param>
    /// <param name="callerName">The shop member's name; if blank, the signed-in user's.</param>
    public async Task<AssistOutcome> CallAsync(
        string locationId, string place, string? callerName, string template, CancellationToken ct = default)
    {
        // Busy, cooldown and online are checked and _busy is set in one lock, so only one
        // overlapping call proceeds.
        lock (_gate)
        {
            if (_busy)
                return new(AssistOutcomeKind.Busy);
            if (_sentAt is { } t && _time.GetUtcNow() - t < ManagerAssistLogic.Cooldown)
                return new(AssistOutcomeKind.Cooldown);
            // This runs while holding the lock, so a slow check also stalls Busy and CoolingDown.
            if (!_online())
                return new(AssistOutcomeKind.Offline);
            _busy = true;
        }

        // Every path below, cancellation included, reaches the finally that clears _busy.
        // Cancellation is rethrown; any other exception becomes Failed with a code.
        try
        {
            var boot = ManagerAssistLogic.ParseBootstrap(await _ports.Get(ManagerAssistLogic.BootstrapPath, ct).ConfigureAwait(false));
            var mentions = ManagerAssistLogic.Mentions(boot.Roster, boot.Me?.Sub);
            // Returning here sets no _sentAt, so an empty roster starts no cooldown.
            if (mentions.Count == 0)
                return new(AssistOutcomeKind.Nobody);

            // With no usable name, Message gets "" and renders a dash.
            var name = string.IsNullOrWhiteSpace(callerName) ? boot.Me?.Name : callerName;
            var body = ManagerAssistLogic.MessageBody(
                ManagerAssistLogic.Message(template, place, name ?? ""),
                ManagerAssistLogic.NewClientMsgId(_time.GetUtcNow()),
                mentions);

            await _ports.Post(ManagerAssistLogic.MessagesPath(ManagerAssistLogic.Channel(locationId)), body, ct)
                .ConfigureAwait(false);

            // The cooldown starts only after a successful POST, timed from completion. Failed
            // sends can be retried at once.
            lock (_gate) _sentAt = _time.GetUtcNow();
            return new(AssistOutcomeKind.Sent, mentions.Count);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new(AssistOutcomeKind.Failed, 0, ErrorCode(ex)); }
        finally
        {
            lock (_gate) _busy = false;
        }
    }

    /// <summary>"http_403", "network", or a status+code like "http_503:request_in_flight".</summary>
    internal static string ErrorCode(Exception e) => e switch
    {
        Orders.Data.StaffApiException { Status: not 0 } ex =>
            $"http_{ex.Status}" + (ex.ErrorCode is { Length: > 0 } c ? ":" + c : ""),
        Orders.Data.StaffApiException => "network",
        _ => e.GetType().Name,
    };
}

/// <summary>A result the caller can name. <see cref="Code"/> is only meaningful for
/// <see cref="AssistOutcomeKind.Failed"/>.</summary>
public sealed record AssistOutcome(AssistOutcomeKind Kind, int Called = 0, string? Code = null);
