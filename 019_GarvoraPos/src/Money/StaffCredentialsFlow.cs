/*
 * Runs the staff-credentials screen as a state machine. A manager types one credential, which is
 * classified as a badge or a PIN and checked through the injected verify delegates; the employees
 * that manager may manage are then loaded. The manager picks one employee and saves a new PIN or
 * badge, or clears the badge. All state lives in one immutable StaffCredentialsUi record in a
 * StateCell and is replaced by `with` copies at each step. Busy is set before each await and
 * cleared afterwards, and key, backspace, pick and save requests are ignored while it is set.
 */
using Garvora.Core.Models;
using Garvora.Device;

namespace Garvora.Pos.Money;

/// <summary>
/// Screen state of the staff-credentials body. One credential input is
/// classified as badge or PIN and resolved to the acting manager, who
/// then picks an employee and sets that employee's PIN or badge.
/// </summary>
public sealed record StaffCredentialsUi
{
    public bool Open { get; init; }
    public string AuthValue { get; init; } = "";
    public PinOperator? Actor { get; init; }
    public IReadOnlyList<EmployeeEntry> Employees { get; init; } =
        Array.Empty<EmployeeEntry>();
    public string? TargetSub { get; init; }
    public string PinInput { get; init; } = "";
    public string BadgeInput { get; init; } = "";
    public bool Busy { get; init; }
    public StaffCredentialsMsg? Error { get; init; }
    public StaffCredentialsMsg? Note { get; init; }
    /// <summary>
    /// Classify returning null means the typed value is neither a usable badge nor a usable PIN, so
    /// the authenticate action stays disabled.
    /// </summary>
    public bool CanAuthenticate => !Busy && StaffBadge.Classify(AuthValue) is not null;
    public bool CanSavePin => !Busy && TargetSub is not null && StaffPinManage.ValidPin(PinInput);
    public bool CanSaveBadge => !Busy && TargetSub is not null && StaffBadge.Normalize(BadgeInput).Length > 0;
}

/// <summary>Manager auth and credential edits for the STAFF CREDENTIALS body.</summary>
public sealed class StaffCredentialsFlow
{
    private readonly Func<string, Task<PinOperator?>> verifyPin;
    private readonly Func<string, Task<PinOperator?>> verifyBadge;
    private readonly Func<string, string, string?, Task> setPin;
    private readonly Func<string, string, string?, Task> setBadge;
    private readonly Func<Task<IReadOnlyList<EmployeeEntry>>> employees;
    /// <summary>
    /// Caps both the credential input and the badge input, so a badge that can be scanned to
    /// authenticate can also be saved.
    /// </summary>
    private const int AuthMax = 64;
    public StaffCredentialsFlow(
        Func<string, Task<PinOperator?>> verifyPin,
        Func<string, Task<PinOperator?>> verifyBadge,
        Func<string, string, string?, Task> setPin,
        Func<string, string, string?, Task> setBadge,
        Func<Task<IReadOnlyList<EmployeeEntry>>> employees)
    {
        this.verifyPin = verifyPin;
        this.verifyBadge = verifyBadge;
        this.setPin = setPin;
        this.setBadge = setBadge;
        this.employees = employees;
        Ui = new StateCell<StaffCredentialsUi>(new StaffCredentialsUi());
    }

    public StateCell<StaffCredentialsUi> Ui { get; }
    /// <summary>
    /// Every assignment publishes a whole new record to Ui, so observers never see a half-updated
    /// state.
    /// </summary>
    private StaffCredentialsUi U { get => Ui.Value; set => Ui.Value = value; }

    /// <summary>
    /// Open and Close both start from a fresh record, so no actor, employee list or typed input
    /// carries over between sessions.
    /// </summary>
    public void Open() => U = new StaffCredentialsUi { Open = true };
    public void Close() => U = new StaffCredentialsUi();

    /// <summary>One classified key into the single credential input.</summary>
    public void AuthKey(char c)
    {
        var s = U;
        // Once an actor is resolved, the credential input is frozen. With the cap of 64, a key is
        // accepted at length 63 and dropped at length 64.
        if (s.Busy || s.Actor is not null || !StaffBadge.AcceptsKey(c) ||
            s.AuthValue.Length >= AuthMax)
            return;
        U = s with { AuthValue = s.AuthValue + c, Error = null };
    }

    public void AuthBackspace()
    {
        var s = U;
        if (s.Busy || s.Actor is not null || s.AuthValue.Length == 0)
            return;
        U = s with { AuthValue = s.AuthValue[..^1], Error = null };
    }

    /// <summary>
    /// Classify and resolve the auth value, then load the manageable
    /// employees. A failed load shows the load-failed notice and keeps
    /// the actor.
    /// </summary>
    public async Task AuthenticateAsync()
    {
        var s = U;
        // The Actor check stops a second authentication after a manager has already been resolved.
        if (!s.CanAuthenticate || s.Actor is not null)
            return;
        var entry = StaffBadge.Classify(s.AuthValue);
        if (entry is null)
            return;
        // Reads U again instead of s, so the update is applied to the latest state.
        U = U with { Busy = true, Error = null };
        PinOperator? actor;
        try
        {
            actor = entry.Kind == PinPadEntryKind.Badge
                ? await verifyBadge(entry.Value)
                : await verifyPin(entry.Value);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A thrown error and a missing operator both clear the typed credential, so it must be
            // entered again.
            U = U with { Busy = false, AuthValue = "",
                Error = StaffCredentialsMsg.Network };
            return;
        }
        if (actor is null)
        {
            U = U with { Busy = false, AuthValue = "",
                Error = entry.Kind == PinPadEntryKind.Badge
                    ? StaffCredentialsMsg.BadgeNotFound
                    : StaffCredentialsMsg.PinNotFound };
            return;
        }
        // A valid operator whose role cannot manage credentials is rejected without becoming the
        // actor.
        if (!StaffPinManage.CanManage(actor.Role))
        {
            U = U with { Busy = false, AuthValue = "",
                Error = StaffCredentialsMsg.NoManageRights };
            return;
        }

        // The actor is stored before the employee load while Busy stays true, so a failed load
        // still leaves the manager signed in.
        U = U with { Actor = actor, AuthValue = "" };
        IReadOnlyList<EmployeeEntry>? loaded;
        try { loaded = await employees(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            loaded = null;
        }
        // A null list means the load failed: the list is left empty and LoadFailed is shown.
        // Otherwise the list is filtered by the actor's sub and role.
        U = U with
        {
            Busy = false,
            Employees = loaded is null
                ? [] : StaffPinManage.Manageable(loaded, actor.Sub, actor.Role),
            Error = loaded is null ? StaffCredentialsMsg.LoadFailed : null,
        };
    }

    public void Pick(string sub)
    {
        var s = U;
        if (s.Busy || s.Actor is null)
            return;
        // Both inputs are reset on every pick, so a value typed for one employee is never saved
        // for another.
        U = s with { TargetSub = sub, PinInput = "", BadgeInput = "",
            Error = null, Note = null };
    }

    /// <summary>Digits only, six-digit cap.</summary>
    public void SetPinInput(string? v) => U = U with
    {
        PinInput = new string((v ?? "").Where(char.IsAsciiDigit).Take(6).ToArray()),
        Note = null, Error = null,
    };

    /// <summary>
    /// Only keys the badge input accepts, capped at the credential
    /// input's maximum length.
    /// </summary>
    public void SetBadgeInput(string? v) => U = U with
    {
        BadgeInput = new string(
            (v ?? "").Where(StaffBadge.AcceptsKey).Take(AuthMax).ToArray()),
        Note = null, Error = null,
    };

    public Task SavePinAsync()
    {
        var s = U;
        // The pattern captures TargetSub as target before the call runs. If the check fails, the
        // method returns a completed task and does nothing.
        return s is { CanSavePin: true, TargetSub: { } target }
            ? RunAsync(StaffCredentialsMsg.PinSaved, x => x with { PinInput = "" },
                () => setPin(target, s.PinInput, s.Actor?.Ticket))
            : Task.CompletedTask;
    }

    public Task SaveBadgeAsync()
    {
        var s = U;
        if (s is not { CanSaveBadge: true, TargetSub: { } target })
            return Task.CompletedTask;
        // The normalized code is what gets saved. CanSaveBadge has already checked that it is not
        // empty.
        var code = StaffBadge.Normalize(s.BadgeInput);
        return RunAsync(StaffCredentialsMsg.BadgeSaved, x => x with { BadgeInput = "" },
            () => setBadge(target, code, s.Actor?.Ticket));
    }

    public Task ClearBadgeAsync()
    {
        var s = U;
        // Clearing sends an empty badge code. It does not depend on what is typed in either input.
        return s is { Busy: false, TargetSub: { } target }
            ? RunAsync(StaffCredentialsMsg.BadgeCleared, x => x with { BadgeInput = "" },
                () => setBadge(target, "", s.Actor?.Ticket))
            : Task.CompletedTask;
    }

    private async Task RunAsync(
        StaffCredentialsMsg ok,
        Func<StaffCredentialsUi, StaffCredentialsUi> clear,
        Func<Task> call)
    {
        U = U with { Busy = true, Error = null, Note = null };
        try
        {
            await call();
            // The clear function runs only after the call succeeds, so after a failure the typed
            // value stays in place for a retry.
            U = clear(U) with { Busy = false, Note = ok };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The exception is first reduced to a code and then mapped to the message shown to the
            // user.
            U = U with
            {
                Busy = false,
                Error = StaffPinManage.ErrorOf(StaffPinManage.CodeOf(e)),
            };
        }
    }
}
