/*
 * Renders a WPF screen entirely from an EgaisController's state and sends every user action back
 * to that controller. The constructor builds a few long-lived inputs (manual code, bridge host,
 * PIN) and a camera slot. Render then clears and rebuilds the scrolling body from `_c.State` each
 * time, re-attaching those long-lived inputs. Controller `Changed` events are coalesced by Queue
 * into one dispatcher-posted Render. Render first handles the bridge states that are not ready.
 * Otherwise it shows, in priority order, a send result, the write-off tab, an open waybill's
 * reconciliation, or the waybill list. Scans reach the controller through a hub claim taken on
 * Loaded and released on Unloaded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Print.Bridge;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Egais;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Egais;

/// <summary>The ЕГАИС screen: bridge pairing, waybill reconciliation and write-off.</summary>
public sealed class EgaisScreen : UserControl
{
    /// <summary>
    /// Shared operation context: the scan hub, the station identity, the shell's text-input flag
    /// and the screen close action.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    /// <summary>
    /// Owns all state; the screen only reads `_c.State` and `_c.Reconciliation` and calls
    /// controller methods.
    /// </summary>
    private readonly EgaisController _c;
    /// <summary>
    /// Rebuilt from scratch on every Render.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Kept across renders so a running camera view is not recreated; Render only re-adds this
    /// slot.
    /// </summary>
    private readonly ContentControl _camera;
    /// <summary>
    /// Kept across renders so typed text and focus survive a rebuild; Render detaches it before
    /// adding it again.
    /// </summary>
    private readonly TextBox _manual;
    private readonly TextBox _host;
    private readonly TextBox _pin;
    private readonly ScreenScaffold _scaffold;
    /// <summary>
    /// Token returned by `Hub.Claim`; non-null only between Loaded and Unloaded.
    /// </summary>
    private IDisposable? _claim;
    /// <summary>
    /// True while a Render is already posted to the dispatcher, so further changes do not post
    /// another.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Ensures `StartAsync` runs once even if the control is loaded again after being unloaded.
    /// </summary>
    private bool _started;

    public EgaisScreen(TsdOperationContext ctx, EgaisController controller)
    {
        _ctx = ctx;
        _c = controller;
        // The change argument is ignored: any controller change leads to a full re-render.
        _c.Changed += _ => Queue();

        _body = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };

        _manual = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        Field(_manual, "tsd-scan-input", TsdShellStrings.CodeField);
        // Enter submits the trimmed text to the hub as a manual scan and always empties the box;
        // blank input is dropped. Marking the key handled keeps Enter from reaching other
        // handlers.
        _manual.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            var text = _manual.Text.Trim();
            _manual.Text = "";
            if (text.Length > 0)
            {
                _ctx.Hub.SubmitManual(text);
            }
        };
        _camera = new ContentControl { Focusable = false };

        // The bridge box. Commit on Enter or focus loss: every keystroke
        // would push the state and re-render the whole screen.
        _host = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        Field(_host, "tsd-egais-host", EgaisStrings.HostLabel);
        // Commits only when the trimmed text differs from the stored host, so merely leaving the
        // box does not call SetHost and trigger a needless re-render.
        _host.LostKeyboardFocus += (_, _) =>
        {
            if (_host.Text.Trim() != _c.State.Pair.Host)
            {
                _c.SetHost(_host.Text);
            }
        };
        // Enter commits unconditionally and then starts reading the bridge fingerprint without
        // awaiting it.
        _host.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            _c.SetHost(_host.Text);
            _ = _c.ReadFingerprintAsync();
        };
        _pin = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        Field(_pin, "tsd-egais-pin", EgaisStrings.PinLabel);
        _pin.ToolTip = EgaisStrings.PinHint;
        // The PIN commits on every keystroke. The equality check stops a loop when PairPanel
        // writes the stored PIN back into the box, which raises TextChanged again.
        _pin.TextChanged += (_, _) =>
        {
            if (_pin.Text != _c.State.Pair.Pin)
            {
                _c.SetPin(_pin.Text);
            }
        };

        // Toggles the camera preview in and out of the `_camera` slot.
        var camToggle = TsdUx.IconButton("\uE722", TsdShellStrings.Camera,
            "tsd-egais-camera", ToggleCamera);

        _scaffold = new ScreenScaffold
        {
            Title = EgaisStrings.Title,
            BackCommand = new RelayCommand(Back),
            Actions = TsdUx.Row(camToggle),
            Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // Wraps the scaffold in a group carrying the screen's automation id and name.
        Content = TsdUx.Group("tsd-egais", _scaffold, EgaisStrings.Title);

        // `??=` avoids taking a second claim if Loaded fires twice. Each scan's raw text is posted
        // through the dispatcher, so `OnScanAsync` runs on the UI thread. `StartAsync` is not
        // awaited.
        Loaded += (_, _) =>
        {
            _claim ??= _ctx.Hub.Claim(ev => Dispatcher.BeginInvoke(() => _c.OnScanAsync(ev.Raw)));
            if (!_started)
            {
                _started = true;
                _c.StartAsync();
            }

            Render();
        };
        // Releases the claim and clears the field so the next Loaded takes a fresh one. A camera
        // view that is showing is stopped but left in its slot.
        Unloaded += (_, _) =>
        {
            _claim?.Dispose();
            _claim = null;
            if (_camera.Content is CameraScannerView cam)
            {
                cam.StopAsync();
            }
        };
        // Renders once at construction so the screen has content before it is loaded.
        Render();
    }

    /// <summary>Mark the box a text input to the shell while it holds
    /// focus.</summary>
    private void Field(TextBox box, string id, string name)
    {
        AutomationProperties.SetAutomationId(box, id);
        AutomationProperties.SetName(box, name);
        box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
    }

    /// <summary>
    /// With a waybill open, Back closes only the waybill; only from the top level does it close the
    /// whole screen.
    /// </summary>
    private void Back()
    {
        if (_c.State.Open != null)
        {
            _c.CloseWaybill();
        }
        else
        {
            _ctx.Close();
        }
    }

    /// <summary>
    /// Coalesces bursts of `Changed` events into one render. The flag is cleared before Render
    /// runs, so a change raised during that render posts a fresh one.
    /// </summary>
    private void Queue()
    {
        if (_queued)
        {
            return;
        }

        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _queued = false;
            Render();
        });
    }

    /// <summary>
    /// A running view is stopped and removed; the slot itself stays in the body, so this branch
    /// returns without re-rendering. Otherwise a new view is created and a render follows.
    /// </summary>
    private void ToggleCamera()
    {
        if (_camera.Content is CameraScannerView open)
        {
            open.StopAsync();
            _camera.Content = null;
            return;
        }
        else
        {
            // The view feeds the same hub as manual entry, tagged with this station's id, in the
            // committed-documents scan mode.
            _camera.Content = new CameraScannerView
            {
                Hub = _ctx.Hub,
                DeviceId = _ctx.Who.StationId,
                Mode = CameraScanMode.CommittedDocuments,
                Height = 240,
                Margin = new Thickness(0, 0, 0, 8),
            };
        }
        Render();
    }

    private void Render()
    {
        // The state is read once, so every panel in this pass sees the same snapshot.
        var s = _c.State;
        _body.Children.Clear();
        // Clearing the body removes the wrapper columns, but the long-lived boxes stay children of
        // those old columns. WPF would throw when they are added to a new parent, so they are
        // detached first.
        Detach(_manual);
        Detach(_host);
        Detach(_pin);

        // Each bridge state that is not ready ends the render early: tabs, camera and manual entry
        // exist only once the bridge is ready. Any other bridge value falls through to the ready
        // view.
        switch (s.Bridge)
        {
            // Every disabled state carries its one line.
            case BridgeState.NotPaired np:
                _body.Children.Add(Banner(EgaisStrings.BridgeIntro, StatusTone.Info, "tsd-egais-intro"));
                // The warning banner appears only when the unpaired state carries a reason.
                if (np.Why is { } problem)
                {
                    _body.Children.Add(Banner(ReasonText(problem), StatusTone.Warning, "tsd-egais-reason"));
                }

                _body.Children.Add(PairPanel(s.Pair));
                return;

            case BridgeState.Checking:
                _body.Children.Add(TsdUx.Group("tsd-egais-checking",
                    TsdUx.Muted(EgaisStrings.StatusChecking), EgaisStrings.StatusChecking));
                return;

            case BridgeState.Problem bridgeProblem:
                _body.Children.Add(Banner(ReasonText(bridgeProblem.Value), StatusTone.Danger, "tsd-egais-reason"));
                // Retry re-runs the bridge check; Unpair goes through a confirmation dialog first.
                _body.Children.Add(TsdUx.Wrap(
                    TsdUx.Button(TsdShellStrings.Retry, "tsd-egais-retry", () => _ = _c.CheckBridgeAsync(),
                        ButtonKind.Primary),
                    Spaced(TsdUx.Button(EgaisStrings.Unpair, "tsd-egais-unpair", () => _ = ConfirmUnpairAsync()))));
                return;
        }

        // The ready pill appends " · " and the paired host only when a host is known.
        var line = TsdUx.Split(
            TsdUx.Pill(EgaisStrings.StatusReady + (s.PairedHost is { } h ? " · " + h : ""),
                0xFF2E7D32, "tsd-egais-ready"),
            TsdUx.Button(EgaisStrings.Unpair, "tsd-egais-unpair", () => _ = ConfirmUnpairAsync()));
        _body.Children.Add(line);

        // Tab chips; the chip for the current tab is shown as selected.
        _body.Children.Add(TsdUx.Wrap(
            TsdUx.Chip(EgaisStrings.TabWaybills, s.Tab == EgaisTab.Waybills,
                "tsd-egais-tab-waybills", () => _c.SetTab(EgaisTab.Waybills)),
            TsdUx.Chip(EgaisStrings.TabWriteoff, s.Tab == EgaisTab.Writeoff,
                "tsd-egais-tab-writeoff", () => _c.SetTab(EgaisTab.Writeoff))));

        _body.Children.Add(_camera);
        _body.Children.Add(TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.CodeField), _manual));
        // A send result outranks both tabs and stays until it is dismissed.
        if (s.SendResult is { } result)
        {
            _body.Children.Add(ResultPanel(s, result));
            return;
        }
        if (s.Tab == EgaisTab.Writeoff)
        {
            _body.Children.Add(WriteoffPanel(s));
            return;
        }
        // Reconciliation appears only when both an open waybill and a reconciliation exist; an
        // open waybill without one falls back to the list.
        if (s.Open is { } wb && _c.Reconciliation is { } rec)
        {
            _body.Children.Add(ReconcilePanel(s, wb, rec));
            return;
        }

        _body.Children.Add(WaybillsPanel(s));
    }

    /// <summary>
    /// Builds the pairing form from the draft: search, candidate pick, host, fingerprint check,
    /// PIN, error banner and the pair button.
    /// </summary>
    private UIElement PairPanel(PairDraft d)
    {
        var box = new StackPanel();
        // Candidate chips appear only when the search found more than one
        // bridge.
        box.Children.Add(TsdUx.Wrap(new LoadingButton
        {
            Label = EgaisStrings.SearchBridge,
            IsLoading = d.Searching,
            MinHeight = 48,
        }.Also(b =>
        {
            b.TestId("tsd-egais-search");
            b.Click += (_, _) => _ = _c.SearchBridgesAsync();
        })));
        // The "none found" line appears only after a finished search that returned no candidates,
        // not before any search has run.
        if (d.Searching)
        {
            box.Children.Add(TsdUx.Muted(EgaisStrings.Searching));
        }
        else if (d.Searched && d.Candidates.Count == 0)
        {
            box.Children.Add(TsdUx.Group("tsd-egais-search-none",
                TsdUx.Muted(EgaisStrings.SearchNone)));
        }
        // With exactly one candidate no chips are drawn. A chip is selected when its host equals
        // the draft's host.
        if (d.Candidates.Count > 1)
        {
            foreach (var c in d.Candidates)
            {
                box.Children.Add(TsdUx.Chip(EgaisStrings.Candidate(c.Host), c.Host == d.Host,
                    "tsd-egais-candidate-" + c.Host, () => _c.ChooseCandidate(c)));
            }
        }

        // The host box is refreshed from the draft only when it is not focused, so a re-render
        // does not overwrite what the user is typing.
        if (_host.Text.Trim() != d.Host && !_host.IsKeyboardFocused)
        {
            _host.Text = d.Host;
        }
        box.Children.Add(Spaced(TsdUx.Column(2, TsdUx.Caption(EgaisStrings.HostLabel), _host)));

        // The trust-on-first-use step: the read fingerprint is confirmed
        // or refused by the user.
        if (d.Fingerprint is { } fp)
        {
            // The fingerprint is shown in its short form for comparison by eye.
            var shown = LanTls.ShortFingerprint(fp);
            // A confirmed fingerprint shows a pill. Otherwise the user answers with two buttons
            // that pass true or false to `ConfirmFingerprint`.
            if (d.FingerprintConfirmed)
            {
                box.Children.Add(Spaced(TsdUx.Group("tsd-egais-fp-ok",
                    TsdUx.Row(TsdUx.Pill(EgaisStrings.FpConfirmed(shown), 0xFF2E7D32)),
                    EgaisStrings.FpConfirmed(shown))));
            }
            else
            {
                var fpLine = TsdUx.Text(EgaisStrings.FingerprintCheck(shown), TextStyle.Body, bold: true);
                AutomationProperties.SetAutomationId(fpLine, "tsd-egais-fp");
                box.Children.Add(Spaced(fpLine));
                box.Children.Add(TsdUx.Wrap(
                    TsdUx.Button(EgaisStrings.FpMatches, "tsd-egais-fp-match",
                        () => _c.ConfirmFingerprint(true), ButtonKind.Primary),
                    Spaced(TsdUx.Button(EgaisStrings.FpDiffers, "tsd-egais-fp-differs",
                        () => _c.ConfirmFingerprint(false), ButtonKind.Danger))));
            }
        }
        else if (d.Host.Length > 0)
        {
            // Nothing read yet: one press here reads it now.
            box.Children.Add(Spaced(TsdUx.Button(EgaisStrings.FpRead, "tsd-egais-fp-read",
                () => _ = _c.ReadFingerprintAsync())));
        }

        // Because the PIN commits per keystroke, the draft already matches the box while typing,
        // so this write-back only fires for changes that come from the controller.
        if (_pin.Text != d.Pin)
        {
            _pin.Text = d.Pin;
        }
        box.Children.Add(Spaced(TsdUx.Column(2, TsdUx.Caption(EgaisStrings.PinLabel), _pin)));
        // Pair errors map to their own texts; unlisted errors show the detail string.
        if (d.Error is { } error)
        {
            box.Children.Add(Banner(PairErrorText(error, d.ErrorDetail), StatusTone.Danger,
                "tsd-egais-pair-error"));
        }

        // Enabled only when the draft allows pairing; it shows a spinner while pairing is in
        // progress.
        var send = new LoadingButton
        {
            Label = EgaisStrings.Pair,
            IsLoading = d.Pairing,
            IsEnabled = d.CanPair,
            MinHeight = 48,
            Margin = new Thickness(0, 8, 0, 0),
        }.Also(x =>
        {
            x.SetResourceReference(StyleProperty, GarvoraTheme.Keys.PrimaryButton);
            x.TestId("tsd-egais-pair-go");
            x.Click += (_, _) => _ = _c.PairAsync();
        });
        box.Children.Add(send);
        return TsdUx.Group("tsd-egais-pair", box, EgaisStrings.Pair);
    }

    /// <summary>
    /// Unpairing happens only when the user accepts the destructive dialog; cancelling leaves the
    /// pairing untouched.
    /// </summary>
    private async Task ConfirmUnpairAsync()
    {
        var go = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = EgaisStrings.Unpair,
            Content = EgaisStrings.BridgeIntro,
            PrimaryText = EgaisStrings.Unpair,
            SecondaryText = EgaisStrings.Cancel,
            IsDestructive = true,
        });
        if (go)
        {
            await _c.UnpairAsync();
        }
    }

    /// <summary>
    /// Lists the waybills with a load button. The "empty" line needs a completed load, so an
    /// unloaded list shows no such line.
    /// </summary>
    private UIElement WaybillsPanel(EgaisUiState s)
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Muted(EgaisStrings.WaybillsHint));
        var load = new LoadingButton
        {
            Label = EgaisStrings.LoadWaybills,
            IsLoading = s.WaybillsLoading,
            MinHeight = 48,
            Margin = new Thickness(0, 8, 0, 8),
        }.Also(b =>
        {
            b.TestId("tsd-egais-load");
            b.Click += (_, _) => _ = _c.LoadWaybillsAsync();
        });
        col.Children.Add(load);
        if (s.WaybillsProblem is { } p)
        {
            col.Children.Add(Banner(ReasonText(p), StatusTone.Danger, "tsd-egais-waybills-problem"));
        }
        if (s.WaybillsLoaded && s.Waybills.Count == 0)
        {
            col.Children.Add(TsdUx.Muted(EgaisStrings.WaybillsEmpty));
        }

        var list = new StackPanel();
        foreach (var wb in s.Waybills)
        {
            // A waybill with a registration id shows its mark count, otherwise the no-reg-id
            // caption. Tapping a card opens that waybill.
            var card = TsdUx.CardButton(
                TsdUx.Column(2,
                    TsdUx.Text(EgaisStrings.WaybillRow(wb.Number, wb.Date), TextStyle.Body, bold: true),
                    TsdUx.Caption(wb.Shipper),
                    TsdUx.Caption(wb.WbRegId.Length > 0
                        ? EgaisStrings.MarksCount(wb.MarkCount)
                        : EgaisStrings.NoRegId)),
                "tsd-egais-waybill", EgaisStrings.WaybillRow(wb.Number, wb.Date),
                () => _c.OpenWaybillAsync(wb));
            card.Margin = new Thickness(0, 0, 0, 8);
            list.Children.Add(card);
        }
        col.Children.Add(TsdUx.Group("tsd-egais-waybills", list, EgaisStrings.TabWaybills));
        return col;
    }

    /// <summary>
    /// Shows progress of one open waybill: per-position rows, extra marks, and the accept and
    /// reject actions.
    /// </summary>
    private UIElement ReconcilePanel(EgaisUiState s, EgaisWaybill wb, WaybillReconciliation rec)
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Title(EgaisStrings.WaybillRow(wb.Number, wb.Date)));
        col.Children.Add(TsdUx.Caption(wb.Shipper));

        var (marked, total) = rec.MarkProgress;
        // The mark-progress line appears only when the waybill has marks to scan (total above
        // zero).
        if (total > 0)
        {
            col.Children.Add(TsdUx.Group("tsd-egais-progress",
                TsdUx.Text(EgaisStrings.ProgressMarks(marked, total), TextStyle.Body, bold: true),
                EgaisStrings.ProgressMarks(marked, total)));
        }

        col.Children.Add(TsdUx.Muted(EgaisStrings.ScanMarks));
        if (s.ScanNote is { } note)
        {
            // Maps the last scan verdict to a banner. Any verdict other than accepted, duplicate
            // or extra is shown as "not a mark" in danger tone.
            var (text, tone) = note switch
            {
                MarkVerdict.Accepted a => (EgaisStrings.MarkAccepted(a.Position.FullName), StatusTone.Success),
                MarkVerdict.Duplicate => (EgaisStrings.MarkDuplicate, StatusTone.Info),
                MarkVerdict.Extra => (EgaisStrings.MarkExtra, StatusTone.Warning),
                _ => (EgaisStrings.MarkNotMark, StatusTone.Danger),
            };
            col.Children.Add(Banner(text, tone, "tsd-egais-scan-note"));
        }

        foreach (var pp in rec.Progress())
        {
            col.Children.Add(PositionRow(pp));
        }

        // The bulk-accept button appears while any position is unmarked.
        if (wb.Positions.Any(x => !x.Marked))
        {
            col.Children.Add(Spaced(TsdUx.Button(EgaisStrings.AcceptAllUnmarked, null,
                 () => _ = _c.AcceptUnmarkedAsListedAsync())));
        }

        // Marks scanned beyond the waybill, each with its remove button.
        if (rec.ExtraMarks.Count > 0)
        {
            var extra = TsdUx.Column(2,
                TsdUx.Text(EgaisStrings.ExtraTitle(rec.ExtraMarks.Count), TextStyle.Body, bold: true),
                TsdUx.Caption(EgaisStrings.ExtraHint));
            foreach (var m in rec.ExtraMarks)
            {
                extra.Children.Add(TsdUx.Split(TsdUx.Caption(Short(m)),
                    TsdUx.Button(EgaisStrings.Remove, null, () => _ = _c.UnscanAsync(m))));
            }
            col.Children.Add(Spaced(TsdUx.Group("tsd-egais-extra", extra,
                EgaisStrings.ExtraTitle(rec.ExtraMarks.Count))));
        }

        // Until unmarked quantities are counted, a warning shows and the make-act button stays
        // disabled.
        if (!rec.UnmarkedCounted)
        {
            col.Children.Add(Banner(EgaisStrings.CountFirst, StatusTone.Warning,
                "tsd-egais-count-first"));
        }

        // Enabled only when unmarked positions are counted and no send is running.
        var accept = new LoadingButton
        {
            Label = EgaisStrings.MakeAct,
            IsLoading = s.Sending,
            IsEnabled = rec.UnmarkedCounted && !s.Sending,
            MinHeight = 48,
            Margin = new Thickness(0, 8, 0, 0),
        }.Also(b =>
        {
            b.SetResourceReference(StyleProperty, GarvoraTheme.Keys.PrimaryButton);
            b.TestId("tsd-egais-make-act");
            b.Click += (_, _) => _ = ConfirmActAsync(rec, false);
        });
        col.Children.Add(accept);
        // Reject-all ignores the counting rule and is disabled only during a send.
        col.Children.Add(Spaced(TsdUx.Button(EgaisStrings.RejectAll, "tsd-egais-reject",
            () => _ = ConfirmActAsync(rec, true),
            ButtonKind.Danger, !s.Sending)));
        return TsdUx.Group("tsd-egais-reconcile", col, EgaisStrings.WaybillRow(wb.Number, wb.Date));
    }

    /// <summary>
    /// Builds one position row: name, accepted/expected quantity and a coloured state pill.
    /// Unmarked positions also get a hand-count box.
    /// </summary>
    private UIElement PositionRow(PositionProgress pp)
    {
        var pos = pp.Position;
        // A partial position shows its shortfall. For example, 12 expected and 9 accepted gives a
        // label built from `FormatQty(3)`.
        var (text, color) = pp.State switch
        {
            PositionState.Waiting => (EgaisStrings.PosWaiting, 0xFF757575),
            PositionState.Partial => (EgaisStrings.PosShort(EgaisRules.FormatQty(pp.Expected - pp.Accepted)),
                0xFFE65100),
            PositionState.Over => (EgaisStrings.PosOver, 0xFFC62828),
            _ => (EgaisStrings.PosComplete, 0xFF2E7D32),
        };

        // The name falls back to the alcohol code when empty. The caption reads accepted " / "
        // quantity, plus " · " capacity when a capacity is present.
        var left = TsdUx.Column(2,
            TsdUx.Text(pos.FullName.Length > 0 ? pos.FullName : pos.AlcCode, TextStyle.Body, bold: true),
            TsdUx.Caption(EgaisRules.FormatQty(pp.Accepted) + " / " + pos.Quantity
                + (pos.Capacity.Length > 0 ? " · " + pos.Capacity : "")));
        var box = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        box.Children.Add(TsdUx.Split(left, TsdUx.Pill(text, color)));
        // Unmarked positions cannot be scanned, so their accepted amount is typed in. The box is
        // recreated on each render and prefilled only when the accepted amount is above zero.
        if (!pos.Marked)
        {
            var qty = new TextBox
            {
                MinHeight = 48,
                Width = 120,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            qty.Text = pp.Accepted > 0 ? EgaisRules.FormatQty(pp.Accepted) : "";
            void Commit()
            {
                // Commas are turned into dots and the text is parsed with the invariant culture,
                // so "2,5" commits 2.5. Text that does not parse commits nothing.
                if (double.TryParse(qty.Text.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var v))
                {
                    _ = _c.SetManualAsync(pos.Identity, v);
                }
            }
            // Both focus loss and Enter commit the typed value.
            Field(qty, "tsd-egais-qty", EgaisStrings.UnmarkedQty);
            qty.LostKeyboardFocus += (_, _) => Commit();
            qty.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return)
                {
                    return;
                }

                e.Handled = true;
                Commit();
            };
            box.Children.Add(TsdUx.Column(2, TsdUx.Caption(EgaisStrings.UnmarkedQty), qty));
        }

        return TsdUx.Group("tsd-egais-position", box, pos.FullName);
    }

    /// <summary>
    /// Rejecting forces a Rejected decision; otherwise the decision comes from the reconciliation.
    /// The differences summary carries marked, total and extra-mark counts.
    /// </summary>
    private async Task ConfirmActAsync(WaybillReconciliation rec, bool reject)
    {
        var (marked, total) = rec.MarkProgress;
        var decision = reject ? ActDecision.Rejected : rec.Decision();
        var summary = decision switch
        {
            ActDecision.Accepted => EgaisStrings.ActAccepted,
            ActDecision.Rejected => EgaisStrings.ActRejected,
            _ => EgaisStrings.ActDifferences(marked, total, rec.ExtraMarks.Count),
        };
        var body = TsdUx.Column(8,
            TsdUx.Group("tsd-egais-act-summary",
                TsdUx.Text(summary, TextStyle.Body), summary),
            TsdUx.Muted(EgaisStrings.ActIrreversible));
        // The dialog is marked destructive only for a rejection. The act is sent only when the
        // user confirms.
        var go = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = EgaisStrings.ActConfirmTitle,
            Content = body,
            PrimaryText = EgaisStrings.Send,
            SecondaryText = EgaisStrings.Cancel,
            IsDestructive = reject,
            PrimaryTestId = "tsd-egais-act-send",
        });
        if (go)
        {
            await _c.SendActAsync(reject);
        }
    }

    /// <summary>
    /// Shows the outcome of the last send, any document status, and the follow-up actions.
    /// </summary>
    private UIElement ResultPanel(EgaisUiState s, SendOutcome result)
    {
        var col = new StackPanel();
        var actions = TsdUx.Wrap();

        switch (result)
        {
            case SendOutcome.Sent sent:
                // A successful send reports whether the bridge treated it as a duplicate, and
                // offers a status check.
                col.Children.Add(Banner(
                    sent.Result.Duplicate ? EgaisStrings.SentDuplicate : EgaisStrings.SentQueued,
                    StatusTone.Success));
                actions.Children.Add(TsdUx.Button(EgaisStrings.CheckStatus,
                    "tsd-egais-check-status", () => _ = _c.CheckDocStatusAsync()));
                break;
            case SendOutcome.Uncertain:
                // The send may or may not have arrived: offer to send again.
                col.Children.Add(Banner(EgaisStrings.Uncertain, StatusTone.Warning));
                // A resend repeats whichever send the current tab implies. For a waybill act, the
                // reject flag is recovered by checking whether the last act's "decision" string
                // equals "Rejected".
                actions.Children.Add(TsdUx.Button(EgaisStrings.Send,
                    "tsd-egais-resend",
                    () =>
                    {
                        if (s.Tab == EgaisTab.Writeoff)
                        {
                            _ = _c.SendWriteoffAsync();
                        }
                        else
                        {
                            _ = _c.SendActAsync(s.LastAct?.Str("decision") == "Rejected");
                        }
                    }, ButtonKind.Primary));
                break;
            case SendOutcome.Failed f:
                col.Children.Add(Banner(EgaisStrings.SendFailed(ReasonText(f.Problem)),
                    StatusTone.Danger));
                break;
        }

        // A status that is not found reads as waiting (info), found and accepted as success, and
        // found but not accepted as rejected with its comment. A status-check problem shows only
        // when no status exists.
        if (s.DocStatus is { } st)
        {
            var line = !st.Found ? EgaisStrings.StatusWaiting
                : st.Accepted ? EgaisStrings.StatusAccepted
                : EgaisStrings.StatusRejected(st.Comment);
            col.Children.Add(Banner(line, st.Found ? (st.Accepted ? StatusTone.Success : StatusTone.Danger) : StatusTone.Info,
                "tsd-egais-doc-status"));
        }
        else if (s.DocStatusProblem is { } statusProblem)
        {
            col.Children.Add(Banner(ReasonText(statusProblem), StatusTone.Danger, "tsd-egais-doc-status"));
        }

        // Closing the result dismisses it. After a successful send with a waybill open in the
        // rendered snapshot, it also closes the waybill and reloads the list. `sentNow` is read
        // before `DismissResult` changes state.
        actions.Children.Add(Spaced(TsdUx.Button(TsdShellStrings.Back, "tsd-egais-result-close",
            () =>
            {
                var sentNow = result is SendOutcome.Sent;
                _c.DismissResult();
                if (sentNow && s.Open is not null)
                {
                    _c.CloseWaybill();
                    _ = _c.LoadWaybillsAsync();
                }
            })));
        col.Children.Add(actions);

        return TsdUx.Group("tsd-egais-result", col);
    }

    /// <summary>
    /// Builds the write-off tab: refusal note, stock-rest pick for a pending mark, the listed items
    /// with deadlines, the reason choice and the send button.
    /// </summary>
    private UIElement WriteoffPanel(EgaisUiState s)
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Muted(EgaisStrings.WriteoffHint));

        if (s.WriteoffNote is { } note)
        {
            // Refusals other than not-a-mark and already-listed read as an unknown mark.
            var text = note switch
            {
                WriteoffRefusal.NotAMark => EgaisStrings.MarkNotMark,
                WriteoffRefusal.AlreadyListed => EgaisStrings.AlreadyListed,
                _ => EgaisStrings.MarkUnknown,
            };
            col.Children.Add(Banner(text, StatusTone.Warning, "tsd-egais-writeoff-note"));
        }

        if (s.PendingMark is not null)
        {
            // A scanned mark waits for its pick from the stock rests.
            var load = new LoadingButton
            {
                Label = EgaisStrings.LoadRests,
                IsLoading = s.RestsLoading,
                MinHeight = 48,
            }.Also(b =>
            {
                b.TestId("tsd-egais-rests");
                b.Click += (_, _) => _ = _c.LoadRestsAsync();
            });
            col.Children.Add(TsdUx.Wrap(
                load,
                Spaced(TsdUx.Button(EgaisStrings.Cancel, null, _c.DismissPending))));
            if (s.RestsProblem is { } rp)
            {
                col.Children.Add(Banner(ReasonText(rp), StatusTone.Danger));
            }
            // Rests that have not been loaded are null and show no cards. Picking a card resolves
            // the pending mark.
            foreach (var rest in s.Rests ?? [])
            {
                var card = TsdUx.CardButton(
                    TsdUx.Column(2,
                        TsdUx.Text(rest.FullName, TextStyle.Body, bold: true),
                        TsdUx.Caption($"{rest.Capacity} · {EgaisRules.FormatQty(rest.Quantity)} · {rest.F2RegId}")),
                    "tsd-egais-rest", rest.FullName, () => _ = _c.PickRestAsync(rest));
                card.Margin = new Thickness(0, 4, 0, 4);
                col.Children.Add(card);
            }
        }

        // The current time is read once, so every row's deadline is measured from the same
        // instant.
        var now = EgaisRules.NowMs();
        var list = new StackPanel();
        if (s.Writeoff.Count == 0)
        {
            list.Children.Add(TsdUx.Group("tsd-egais-writeoff-empty",
                TsdUx.Muted(EgaisStrings.WriteoffEmpty)));
        }
        foreach (var item in s.Writeoff)
        {
            // A non-negative value shows as due-in hours. A negative one shows as overdue in red
            // with the sign flipped, so -3 becomes `Overdue(3)`.
            var left = EgaisRules.HoursLeft(item, now);
            var tail = left >= 0
                ? TsdUx.Caption(EgaisStrings.DueIn(left))
                : TsdUx.Text(EgaisStrings.Overdue(-left), TextStyle.Caption,
                    TsdUx.Rgb(0xC62828));
            var row = TsdUx.Split(
                TsdUx.Column(2, TsdUx.Text(item.Name, TextStyle.Body, bold: true),
                    TsdUx.Caption(Short(item.Mark)), tail),
                TsdUx.Button(EgaisStrings.Remove, null, () => _ = _c.RemoveWriteoffAsync(item.Mark)));
            row.Margin = new Thickness(0, 6, 0, 6);
            list.Children.Add(TsdUx.Group("tsd-egais-writeoff-item", row, item.Name));
        }
        col.Children.Add(list);

        // The write-off reason, picked from a fixed list.
        col.Children.Add(Spaced(TsdUx.Caption(EgaisStrings.ReasonLabel)));
        var reasons = TsdUx.Wrap();
        // Reasons come from the fixed list; the chip equal to the current reason is selected.
        foreach (var reason in EgaisRules.WriteoffReasons)
        {
            reasons.Children.Add(TsdUx.Chip(reason, reason == s.Reason, null, () => _c.SetReason(reason)));
        }
        col.Children.Add(TsdUx.Group("tsd-egais-reason-pick", reasons, EgaisStrings.ReasonLabel));

        // The label carries the item count; sending needs at least one item and no send already
        // running.
        var send = new LoadingButton
        {
            Label = EgaisStrings.WriteoffSend(s.Writeoff.Count),
            IsLoading = s.Sending,
            IsEnabled = s.Writeoff.Count > 0 && !s.Sending,
            MinHeight = 48,
        }.Also(b =>
        {
            b.SetResourceReference(StyleProperty, GarvoraTheme.Keys.PrimaryButton);
            b.TestId("tsd-egais-writeoff-send");
            b.Click += (_, _) => _ = ConfirmWriteoffAsync(s);
        });
        col.Children.Add(send);
        return TsdUx.Group("tsd-egais-writeoff", col, EgaisStrings.TabWriteoff);
    }

    private async Task ConfirmWriteoffAsync(EgaisUiState s)
    {
        // The confirmation shows the item count and the chosen reason, followed by the
        // irreversibility note.
        var go = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = EgaisStrings.TabWriteoff,
            Content = EgaisStrings.WriteoffConfirm(s.Writeoff.Count, s.Reason) + "\n" + EgaisStrings.ActIrreversible,
            PrimaryText = EgaisStrings.Send,
            SecondaryText = EgaisStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = "tsd-egais-writeoff-go",
        });
        if (go)
        {
            await _c.SendWriteoffAsync();
        }
    }

    /// <summary>A classified problem in the user's words.</summary>
    internal static string ReasonText(EgaisProblem p) => p.Kind switch
    {
        EgaisProblemKind.Unreachable => EgaisStrings.ReasonUnreachable(p.Detail),
        EgaisProblemKind.NotPaired => EgaisStrings.ReasonNotPaired,
        EgaisProblemKind.NoDevice => EgaisStrings.ReasonNoDevice,
        EgaisProblemKind.OldBridge => EgaisStrings.ReasonOldBridge,
        EgaisProblemKind.UtmDown => EgaisStrings.StatusUtmDown(p.Detail),
        EgaisProblemKind.GrantMissing => EgaisStrings.ReasonGrantMissing,
        EgaisProblemKind.GrantStale => EgaisStrings.ReasonGrantStale,
        EgaisProblemKind.NoSection => EgaisStrings.ReasonNoSection,
        EgaisProblemKind.ReadOnly => EgaisStrings.ReasonReadOnly,
        EgaisProblemKind.WrongOwner => EgaisStrings.ReasonWrongOwner,
        EgaisProblemKind.OutOfScope => EgaisStrings.ReasonOutOfScope,
        EgaisProblemKind.Repair => EgaisStrings.ReasonRepair,
        EgaisProblemKind.Unlinked => EgaisStrings.ReasonUnlinked,
        EgaisProblemKind.CertChanged => EgaisStrings.ReasonCertChanged,
        EgaisProblemKind.Unverified => EgaisStrings.ReasonUnverified,
        EgaisProblemKind.Uncertain => EgaisStrings.Uncertain,
        _ => EgaisStrings.ReasonRefused(p.Detail),
    };

    /// <summary>
    /// Maps pairing errors to their texts; any error not listed falls back to a generic failure
    /// text carrying the detail string.
    /// </summary>
    private static string PairErrorText(PairError e, string detail) => e switch
    {
        PairError.BadPin => EgaisStrings.PairBadPin,
        PairError.RateLimited => EgaisStrings.PairRateLimited,
        PairError.NoTls => EgaisStrings.PairNoTls,
        PairError.FpUnconfirmed => EgaisStrings.FpNeedConfirm,
        PairError.FpMismatch => EgaisStrings.FpMismatch,
        PairError.FpChanged => EgaisStrings.PairFpChanged,
        PairError.FpEchoAbandoned => EgaisStrings.PairFpEchoAbandoned,
        PairError.FpEchoLeft => EgaisStrings.PairFpEchoLeft,
        _ => EgaisStrings.PairFailed(detail),
    };

    /// <summary>A long mark shortened to its head and tail.</summary>
    private static string Short(string mark)
        => mark.Length > 16 ? mark[..8] + "…" + mark[^6..] : mark;

    /// <summary>A status line as a tone-coloured chip.</summary>
    private static StatusChip Banner(string label, StatusTone tone, string? id = null)
    {
        // A left-aligned status chip with a small top margin. The test id is set only when one is
        // given.
        var chip = new StatusChip
        {
            Label = label,
            Tone = tone,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (id is not null)
        {
            chip.TestId(id);
        }

        return chip;
    }

    /// <summary>
    /// Removes the element only from a Panel parent; an element with any other parent is left where
    /// it is.
    /// </summary>
    private static void Detach(FrameworkElement e)
    {
        if (e.Parent is Panel p)
        {
            p.Children.Remove(e);
        }
    }

    /// <summary>
    /// Keeps the left margin but overwrites the other three sides: 8 top, 8 right, 0 bottom. It
    /// mutates the element and returns it so it can be used inline.
    /// </summary>
    private static T Spaced<T>(T e) where T : FrameworkElement
    {
        e.Margin = new Thickness(e.Margin.Left, 8, 8, 0);
        return e;
    }
}
