/*
 * Runs a refund-without-receipt screen with no renderer, keeping the whole screen in one state
 * cell that holds the form, a done text and a warning. Open builds a form from the menu and
 * permissions, then fills inventory codes in the background. Edit and Scan change the form only
 * while it is idle. SubmitAsync checks the form, applies the RU marking check, asks for senior
 * approval, stamps an operation id and submits. On the result it either clears the form with a
 * done text or keeps it with the returned progress so a later submit resumes. The ports read host
 * state afresh on every call.
 */
using Garvora.Device;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.Scan;
using Garvora.Pos.Controller;
using Garvora.Pos.Permissions;

namespace Garvora.Pos.Money;

/// <summary>
/// The ports the refund screen needs from the host, all of them thin readings of
/// controller state - nothing here is a second source of truth.
/// </summary>
public sealed record RefundNoReceiptPorts
{
    public required Func<string> LocationId { get; init; }
    public required Func<string> Currency { get; init; }
    public required Func<string> Locale { get; init; }
    public required Func<bool> StationMode { get; init; }
    public required Func<bool> Online { get; init; }
    public required Func<string?> OpenShiftId { get; init; }
    public required Func<RolePermissions> Permissions { get; init; }
    public required Func<string, RolePermissions> PermissionsOfRole { get; init; }
    public required Func<string?> Country { get; init; }
    public required Func<IEnumerable<CdnCategory>> Menu { get; init; }
    public required Func<CancellationToken, Task<InventoryIndex?>> Inventory { get; init; }
    /// <summary>An approval for the given operation text, null once cancelled.</summary>
    public required Func<string, Task<ReceiptApproval?>> RequestApproval { get; init; }
    public required Func<ReceiptApproval?, ReceiptAudit> BuildAudit { get; init; }
    public required Func<NoReceiptRefundRequest, NoReceiptProgress?, CancellationToken,
        Task<NoReceiptRefundOutcome>> Submit { get; init; }
    public Func<FiscalOutcome, string>? FiscalMessage { get; init; }
    /// <summary>Called with the refund's pay method once the state is committed.</summary>
    public Func<ReceiptPayMethod, Task>? Recorded { get; init; }
    /// <summary>A fresh operation base per attempt, so a refused attempt and a retry are two operations.</summary>
    public required Func<string> NewOpBase { get; init; }
    public Action<Exception, string>? Log { get; init; }
    /// <summary>
    /// Passed to the inventory loads and to Submit; left unset it is the default token, which never
    /// cancels.
    /// </summary>
    public CancellationToken Life { get; init; }
}

/// <summary>
/// Refund without a receipt, as a renderer-free flow. One state cell holds the whole
/// screen, so a queued card change cannot rebuild over a half-written form.
/// </summary>
public sealed class RefundNoReceiptFlow
{
    private RefundNoReceiptPorts _ports;

    /// <summary>
    /// Set the ports.
    /// </summary>
    public RefundNoReceiptFlow(RefundNoReceiptPorts ports)
    {
        _ports = ports;
        // Starts with no form, no done text and no warning.
        State = new StateCell<RefundNoReceiptUi>(new RefundNoReceiptUi(null, null, null));
    }

    public StateCell<RefundNoReceiptUi> State { get; }

    /// <summary>
    /// Rebuilt from the current locale on each read, so SubmitAsync takes it once and every message
    /// of one attempt is in the same language.
    /// </summary>
    public RefundNoReceiptTexts T => RefundNoReceiptTexts.ForLocale(_ports.Locale());

    private NoReceiptRefundForm? Form => State.Value.Form;

    private void SetForm(NoReceiptRefundForm? f)
    {
        State.Value = State.Value with { Form = f };
    }

    public void Open()
    {
        // A second Open while a form exists keeps it, so lines already entered are not lost.
        if (Form is not null)
        {
            return;
        }

        State.Value = new RefundNoReceiptUi(new NoReceiptRefundForm
        {
            Currency = _ports.Currency(),
            Catalog = RefundNoReceipt.CatalogOfMenu(_ports.Menu()),
            NeedsSenior = RefundNoReceipt.Access(_ports.Permissions()) == NoReceiptAccess.Senior
        }, null, null);
        // Not awaited, so the form is usable before codes arrive; errors other than cancellation
        // are logged inside.
        _ = LoadCodesAsync();
    }

    /// <summary>Fill codes and classification onto what is already in the form.</summary>
    private async Task LoadCodesAsync()
    {
        InventoryIndex? idx;
        try
        {
            idx = await _ports.Inventory(_ports.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ports.Log?.Invoke(ex, "refund without receipt: inventory index");
            return;
        }

        if (idx is null)
        {
            return;
        }

        // Applies to the state at the time of the update, not a copy taken earlier, so edits made
        // while the index loaded are kept; a form closed meanwhile stays closed.
        State.Update(s =>
        {
            var f = s.Form;
            return f is null ? s : s with { Form = f with { Catalog = RefundNoReceipt.CatalogOf(f.Catalog, idx) } };
        });
    }

    /// <summary>Close the screen. A form that is busy or half-way through cannot be closed.</summary>
    public bool Close()
    {
        var f = Form;
        if (f is not null && (f.Busy || f.Progress is not null))
        {
            return false;
        }

        SetForm(null);
        return true;
    }

    public void ClearDone()
    {
        State.Update(s => s with { Done = null, Warning = null });
    }

    /// <summary>Change the form; ignored once a submission is in hand.</summary>
    public void Edit(Func<NoReceiptRefundForm, NoReceiptRefundForm> change)
    {
        State.Update(s =>
        {
            var f = s.Form;
            // A busy form or one holding partial progress is returned unchanged, so scans and
            // edits cannot alter lines already sent or being sent.
            return f is null || f.Busy || f.Progress is not null ? s : s with { Form = change(f) };
        });
    }

    public void Scan(string code)
    {
        Edit(f => RefundNoReceipt.Scan(f, code));
    }

    public bool CanSubmit
    {
        get
        {
            var f = Form;
            // A form with progress can be submitted with no lines, because that submit resumes the
            // earlier operation.
            return f is not null && !f.Busy && (f.Progress is not null || f.Lines.Count > 0);
        }
    }

    private void Fail(string msg)
    {
        State.Update(s =>
        {
            var f = s.Form;
            return f is null ? s : s with { Form = f with { Busy = false, Error = msg } };
        });
    }

    public async Task SubmitAsync()
    {
        // Snapshot of the form at the start; later steps fall back to it only if the live form has
        // gone.
        var start = Form;
        if (start is null || start.Busy)
        {
            return;
        }

        var t = T;
        var loc = _ports.LocationId();
        if (string.IsNullOrWhiteSpace(loc))
        {
            Fail(t.Failed);
            return;
        }

        // Line, reason, station and online checks run only for a fresh attempt; a resume goes
        // straight on with the stored form.
        if (start.Progress is null)
        {
            if (RefundNoReceipt.Problem(start.Lines, start.Reason) is { } p)
            {
                Fail(t.Problem(p));
                return;
            }

            if (_ports.StationMode())
            {
                Fail(t.StationMode);
                return;
            }

            if (!_ports.Online())
            {
                Fail(t.Offline);
                return;
            }
        }

        // An open shift is required for fresh attempts and resumes alike.
        var shiftId = _ports.OpenShiftId();
        if (string.IsNullOrEmpty(shiftId))
        {
            Fail(t.ShiftRequired);
            return;
        }

        // Setting Busy before the first await makes a second SubmitAsync call return early, and
        // Edit and Close are refused meanwhile.
        SetForm(start with { Busy = true, Error = null });
        ReceiptApproval? approval = null;
        NoReceiptRefundForm ui;
        if (start.Progress is null)
        {
            // Only matters when some line is not free; an index that cannot be loaded counts as
            // refused, so the refund stops rather than going ahead unchecked.
            if (RefundNoReceipt.IsRu(_ports.Country()) && start.Lines.Any(l => !l.Free))
            {
                InventoryIndex? idx;
                try
                {
                    idx = await _ports.Inventory(_ports.Life);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _ports.Log?.Invoke(ex, "refund without receipt: ru flags");
                    idx = null;
                }

                if (idx is null || RefundNoReceipt.RuRefused(start.Lines, idx))
                {
                    Fail(t.RuMarked);
                    return;
                }
            }

            if (RefundNoReceipt.Access(_ports.Permissions()) == NoReceiptAccess.Senior)
            {
                // Busy stays set while the approval prompt is open, so the approved lines are the ones
                // sent; a cancelled or failed approval clears it, so the form returns editable and closable.
                var sum = RefundNoReceipt.Total(start.Lines, start.Currency);
                try
                {
                    approval = await _ports.RequestApproval(
                        $"{t.Title} · {sum.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {start.Currency}".TrimEnd());
                }
                finally
                {
                    if (approval is null)
                    {
                        // Runs on both a cancelled prompt and a thrown one; when the prompt
                        // throws, the exception still propagates after Busy is cleared.
                        SetForm(Form! with { Busy = false });
                    }
                }

                if (approval is null)
                {
                    return;
                }

                // An approval with no role is accepted; a named role must itself have approval
                // rights.
                if (!string.IsNullOrWhiteSpace(approval.ByRole) &&
                    !RefundNoReceipt.CanApprove(_ports.PermissionsOfRole(approval.ByRole!)))
                {
                    Fail(t.ApproverNoRights);
                    return;
                }
            }

            // The operation id is stamped only after approval, from a fresh base per attempt, so a
            // refused attempt and its retry do not share an id.
            ui = RefundNoReceipt.WithOpId(Form ?? start, shiftId, _ports.NewOpBase);
        }
        else
        {
            ui = start;
        }

        SetForm(ui with { Busy = true, Error = null });
        NoReceiptRefundOutcome outcome;
        try
        {
            var reason = ui.Reason.Trim();
            // The trimmed reason replaces every {reason} in the risk text; for a reason of "
            // damaged " the text gets "damaged".
            outcome = await _ports.Submit(new NoReceiptRefundRequest(
                loc!, shiftId!, ui,
                _ports.BuildAudit(approval),
                approval,
                t.RiskDetail.Replace("{reason}", reason, StringComparison.Ordinal)),
                ui.Progress, _ports.Life);
        }
        catch (StaffApiException ex)
        {
            _ports.Log?.Invoke(ex, "refund without receipt refused");
            // A refusal from the staff API is shown through the message chosen by its status and
            // error code; other failures get the generic text.
            Fail(t.Error(RefundNoReceipt.ErrorOf(ex.Status, ex.ErrorCode)));
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _ports.Log?.Invoke(ex, "refund without receipt failed");
            Fail(t.Failed);
            return;
        }

        // With a fiscal message "X" this gives " · X", which is appended to the done text; with no
        // fiscal result or no formatter it is empty.
        var fiscalText = outcome.Fiscal is null || _ports.FiscalMessage is null
            ? "" : " · " + _ports.FiscalMessage(outcome.Fiscal);
        // A complete result drops the form and shows the done text. Otherwise the form is kept
        // with the new progress, so the next submit resumes it, and the warning holds "X" with the
        // leading separator trimmed.
        if (outcome.Progress.Complete)
        {
            State.Value = new RefundNoReceiptUi(null, t.Done + fiscalText, null);
        }
        else
        {
            State.Value = new RefundNoReceiptUi(
                ui with { Busy = false, Error = null, Progress = outcome.Progress },
                null,
                string.IsNullOrEmpty(fiscalText) ? null : fiscalText.TrimStart(' ', '·'));
        }

        // Called after the state is committed, in both the complete and partial case; a failure
        // here is only logged, since the refund itself has already been recorded.
        if (_ports.Recorded is { } after)
        {
            try
            {
                await after(ui.Method);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _ports.Log?.Invoke(ex, "refund without receipt: refresh");
            }
        }
    }
}
