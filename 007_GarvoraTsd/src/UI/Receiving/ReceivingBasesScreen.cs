/*
 * A WPF screen where the operator picks what a receiving is based on: no document, a purchase
 * order (optionally merged with its sibling sub-orders), or an invoice recognised from photos. The
 * available bases are fetched from the backend once the control is loaded. Render then rebuilds
 * the whole body from the screen's fields after every change. While an invoice recognition is
 * active, the body shows only its flow: collecting pages, a progress banner, then a review of
 * lines. Choices made in that review are kept in a per-line dictionary, and the start plan is
 * derived from it. Opening a session hands the terminal over to the session screen; a journal
 * write failure is kept as an error banner instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Sync;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Microsoft.Win32;
using ReceivingStrings = Garvora.Tsd.Strings.ReceivingStrings;

namespace Garvora.Tsd.UI.Receiving;

/// <summary>Основания: пусто / закуп / фактура (DESIGN-AI v1.3, AI.1).</summary>
public sealed class ReceivingBasesScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly ReceivingDeps _deps;
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 8, 16, 16) };
    /// <summary>
    /// Null until the backend answers successfully; offline or failed loads leave it null, which
    /// also keeps the invoice card disabled and the purchase-order list empty.
    /// </summary>
    private ReceivingBases? _bases;
    private string? _error;
    private bool _loading;
    private InvoiceRecognition? _invoice;
    /// <summary>
    /// Per-line review choices keyed by the invoice line index; null means they have not been
    /// seeded yet for the current recognition.
    /// </summary>
    private Dictionary<int, InvoiceChoice>? _choices;
    /// <summary>
    /// True while an invoice session is being opened, so the start button shows loading and cannot
    /// be pressed twice.
    /// </summary>
    private bool _starting;
    private string? _journalError;

    public ReceivingBasesScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _deps = ReceivingDeps.For(ctx);
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var scaffold = new ScreenScaffold
        {
            Title = ReceivingStrings.BasesTitle,
            BackCommand = new RelayCommand(Back),
            Content = scroll,
        };
        Content = TsdUx.Group("tsd-receiving-bases", scaffold, ReceivingStrings.BasesTitle);
        // Экран пересоздаётся при каждом переходе (Render); загрузка должна
        // стартовать только когда экран реально в дереве, иначе результат
        // уйдёт в Render отсоединённого экрана.
        Loaded += (_, _) =>
        {
            // Loaded can fire more than once; the guard skips reloading once bases exist or a load
            // is in flight, but a failed or offline load leaves _bases null, so the next Loaded
            // retries.
            if (_bases is null && !_loading) _ = LoadAsync();
        };
        // Initial render before any data: shows the two basis cards and the list header with no
        // orders.
        Render();
    }

    private void Back()
    {
        // Back first steps out of the invoice flow, discarding the recognition and its choices,
        // and only closes the operation when no invoice is open.
        if (_invoice is not null)
        {
            _invoice = null;
            _choices = null;
            Render();
            return;
        }
        _ctx.Close();
    }

    private async Task LoadAsync()
    {
        // Offline, nothing is requested; rendering just shows the offline banner and _bases stays
        // null.
        if (!_ctx.Online()) { Render(); return; }
        _loading = true;
        Render();
        // ConfigureAwait(true) keeps the continuation on the UI thread, which Render requires
        // because it touches controls.
        var result = await _deps.Backend.BasesAsync().ConfigureAwait(true);
        _loading = false;
        if (result is TsdApiResult<ReceivingBases>.Ok ok)
            _bases = ok.Value;
        else
            _error = TsdApiReason.Of(result);
        Render();
    }

    private void Render()
    {
        _body.Children.Clear();
        // In invoice mode the body holds only the invoice panel; banners, cards and orders are not
        // drawn.
        if (_invoice is { } inv)
        {
            _body.Children.Add(InvoicePanel(inv));
            return;
        }

        var online = _ctx.Online();
        if (!online)
            _body.Children.Add(
                ReceivingScreens.Banner(ReceivingStrings.BasesOffline, StatusTone.Warning, "tsd-receiving-offline"));
        if (_error is not null)
            _body.Children.Add(
                ReceivingScreens.Banner(ReceivingStrings.BasesFailed(_error), StatusTone.Danger, null));
        if (_journalError is not null)
            _body.Children.Add(
                ReceivingScreens.Banner(TsdShellStrings.SessionErrorText(_journalError), StatusTone.Danger, null));

        // «По накладной документа нет» — всегда доступно (§3.2).
        var none = TsdUx.CardButton(
            TsdUx.Column(2,
                TsdUx.Text(ReceivingStrings.BasisNone, "Garvora.Text.Body", color: null, bold: true),
                TsdUx.Caption(ReceivingStrings.BasisNoneHint)),
            "tsd-receiving-basis-none", ReceivingStrings.BasisNone, OpenNone);
        none.Margin = new Thickness(0, 8, 0, 4);
        _body.Children.Add(none);

        // The invoice card is enabled only when online and the loaded bases report photo support;
        // before or during loading _bases is null, so the comparison with true keeps it disabled.
        var registry = online && _bases?.InvoicePhotoAvailable == true;
        var photo = TsdUx.CardButton(
            TsdUx.Column(2,
                TsdUx.Text(ReceivingStrings.BasisInvoice, "Garvora.Text.Body", color: null, bold: true),
                TsdUx.Caption(!online ? ReceivingStrings.BasesOffline
                    : _bases is { InvoicePhotoAvailable: false }
                        ? ReceivingStrings.InvoiceUnavailableCloud
                        : ReceivingStrings.BasisInvoiceHint)),
            "tsd-receiving-basis-invoice", ReceivingStrings.BasisInvoice,
            StartInvoice);
        photo.IsEnabled = registry;
        photo.Margin = new Thickness(0, 4, 0, 8);
        _body.Children.Add(photo);

        _body.Children.Add(TsdUx.Section(ReceivingStrings.PoListTitle));
        // While loading, the list shows a placeholder and stops; with no bases (offline or error)
        // it stops right after the header.
        if (_loading)
        {
            _body.Children.Add(TsdUx.Muted(ReceivingStrings.Loading));
            return;
        }
        if (_bases is not { } bases) return;

        if (bases.PurchaseOrders.Count == 0)
            _body.Children.Add(
                ReceivingScreens.Banner(ReceivingStrings.PoNone, StatusTone.Info, "tsd-receiving-po-none"));

        foreach (var po in bases.PurchaseOrders)
        {
            var content = TsdUx.Column(2,
                TsdUx.Text(po.SupplierName ?? ReceivingStrings.PoNoSupplier, "Garvora.Text.Body", color: null, bold: true),
                TsdUx.Caption(ReceivingStrings.PoLines(po.LinesLeft, po.LinesTotal)));
            if (po.ExpectedAt is { } exp)
                content.Children.Add(TsdUx.Caption(ReceivingStrings.PoExpected(exp)));
            if (po.Overdue)
                content.Children.Add(TsdUx.Row(TsdUx.Pill(ReceivingStrings.PoOverdue, 0xFFC02A28u, null)));
            // The automation id uses the order id, and the accessible name falls back to that id
            // when the supplier is unknown.
            var button = TsdUx.CardButton(content, $"tsd-receiving-po-{po.Id}", po.SupplierName ?? po.Id,
                () => PickPoAsync(po, bases));
            button.Margin = new Thickness(0, 4, 0, 4);
            _body.Children.Add(button);
        }
    }

    private void OpenNone()
    {
        ReceivingSession? holder = null;
        // Deps receives a getter instead of the session, so the lambda reads holder lazily after
        // it is assigned on the next line.
        var deps = ReceivingScreens.Deps(_ctx, () => holder!);
        holder = new ReceivingSession(deps, null!); // no session yet: the first scan opens one
        // Replacing this control's Content swaps the scaffold for the session screen in place.
        Content = new ReceivingSessionScreen(_ctx, holder);
    }

    private async Task PickPoAsync(PurchaseOrderBasis po, ReceivingBases bases)
    {
        // Without siblings the order opens directly with no extras; otherwise the merge dialog
        // decides, and a null result means it was cancelled.
        var siblings = po.SiblingsIn(bases.PurchaseOrders);
        if (siblings.Count == 0)
        {
            await OpenPoAsync(po, []);
            return;
        }
        var picked = await PickSiblingsAsync(siblings);
        if (picked is not null) await OpenPoAsync(po, picked);
    }

    /// <summary>
    /// Объединение суб-закупов (§3.2 п.1): флажки выбора суб-закупов с
    /// ограничением количества. При отмене закуп не открывается.
    /// </summary>
    private async Task<IReadOnlyList<PurchaseOrderBasis>?> PickSiblingsAsync(
        IReadOnlyList<PurchaseOrderBasis> siblings)
    {
        // Selected sibling ids, compared ordinally; the checkbox handlers keep it in step with the
        // boxes.
        var picked = new HashSet<string>(StringComparer.Ordinal);
        var panel = new StackPanel { MinWidth = 320 };
        panel.Children.Add(TsdUx.Caption(ReceivingStrings.MergeHint));
        const int max = 9;
        var boxes = new List<CheckBox>();
        void ApplyLimit()
        {
            // На лимите доступны только уже отмеченные флажки.
            var atLimit = picked.Count >= max;
            // Example with max 9: after the ninth tick every unticked box is disabled; unticking
            // any one drops the count to 8 and re-enables all boxes.
            foreach (var b in boxes) b.IsEnabled = !atLimit || b.IsChecked == true;
        }
        // Подсказка о лимите видна заранее, если суб-закупов больше лимита,
        // чтобы серые флажки не оставались без объяснения.
        var limit = TsdUx.Caption(ReceivingStrings.MergeLimit(max));
        AutomationProperties.SetAutomationId(limit, "tsd-receiving-merge-limit");
        limit.Visibility = siblings.Count > max ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(limit);
        foreach (var s in siblings)
        {
            var content = TsdUx.Column(2, TsdUx.Text(ReceivingStrings.PoLines(s.LinesLeft, s.LinesTotal),
                bold: false));
            // The date shown is the expected date, falling back to the creation date; when both
            // are missing no date line is added.
            if ((s.ExpectedAt ?? s.CreatedAt) is { } when)
                content.Children.Add(TsdUx.Caption(ReceivingStrings.PoExpected(when)));
            var box = new CheckBox { Content = content, MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetAutomationId(box, "tsd-receiving-merge-" + s.Id);
            AutomationProperties.SetName(box, ReceivingStrings.PoLines(s.LinesLeft, s.LinesTotal));
            box.Checked += (_, _) => { picked.Add(s.Id); ApplyLimit(); };
            box.Unchecked += (_, _) => { picked.Remove(s.Id); ApplyLimit(); };
            boxes.Add(box);
            panel.Children.Add(box);
        }
        var dialog = new GarvoraDialog { Title = ReceivingStrings.MergeTitle };
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.PrimaryText = ReceivingStrings.MergeStart;
        dialog.PrimaryTestId = "tsd-receiving-merge-start";
        dialog.SecondaryText = ReceivingStrings.Close;
        AutomationProperties.SetAutomationId(dialog, "tsd-receiving-merge");
        var go = await GarvoraDialogs.ShowAsync(this, dialog);
        // Only the primary button yields a selection, built from the siblings and the ticked ids;
        // closing the dialog returns null.
        return go ? ReceivingMerge.Pick(siblings, picked) : null;
    }

    private async Task OpenPoAsync(PurchaseOrderBasis po, IReadOnlyList<PurchaseOrderBasis> extras)
    {
        try
        {
            // Only JournalWriteException is turned into a banner; any other exception from opening
            // the session propagates to the caller.
            var session = await ReceivingSession.OpenPurchaseOrderAsync(_deps, po, extras).ConfigureAwait(true);
            ReceivingScreens.Open(_ctx, session);
        }
        catch (JournalWriteException ex)
        {
            _journalError = ex.Message;
            Render();
        }
    }

    private void StartInvoice()
    {
        // The recognition id is a fixed prefix plus the first 16 of the 32 hex digits of a new
        // GUID.
        _invoice = new InvoiceRecognition(_deps.Backend, "tsd-inv-" + Guid.NewGuid().ToString("N")[..16]);
        // Changed is marshalled through the dispatcher because rendering must run on the UI
        // thread.
        _invoice.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // Choices are seeded only on the first Review with none stored, so later Changed
            // events do not wipe the operator's edits; a product counts as known when the local
            // snapshot has it in the current scope.
            if (_invoice?.Step is InvoiceStep.Review r && _choices is null)
                _choices = InvoicePlan.InitialChoices(
                    r.Result, pid => _ctx.Snapshot.Product(_ctx.Scope, pid) is not null);
            Render();
        });
        Render();
    }

    private UIElement InvoicePanel(InvoiceRecognition inv)
    {
        var panel = new StackPanel();
        panel.Children.Add(TsdUx.Title(ReceivingStrings.InvoiceTitle));

        switch (inv.Step)
        {
            // Failed shares the page-collection view with Pages, so after an error the operator
            // can adjust pages and retry recognition.
            case InvoiceStep.Pages:
            case InvoiceStep.Failed:
                panel.Children.Add(TsdUx.Muted(ReceivingStrings.InvoiceHint));
                panel.Children.Add(TsdUx.Group("tsd-invoice-pages",
                    TsdUx.Pill(ReceivingStrings.InvoicePages(inv.PagesList.Count), 0xFF1565C0u, null),
                    ReceivingStrings.InvoicePages(inv.PagesList.Count)));
                // Add is gated by the recogniser's CanAdd, Remove needs at least one page, and
                // Recognize needs pages and a connection.
                panel.Children.Add(TsdUx.Wrap(
                    TsdUx.Button(ReceivingStrings.InvoiceAddPage, "tsd-invoice-shoot", () => AddPage(inv),
                        Garvora.Tsd.UI.Common.ButtonKind.Normal, inv.CanAdd),
                    ReceivingScreens.Pad(TsdUx.Button(ReceivingStrings.InvoiceRemovePage, null, inv.RemoveLastPage,
                        Garvora.Tsd.UI.Common.ButtonKind.Normal, inv.PagesList.Count > 0)),
                    ReceivingScreens.Pad(TsdUx.Button(ReceivingStrings.InvoiceRecognize, "tsd-invoice-recognize",
                        () => { _ = inv.RecognizeAsync(); },
                        Garvora.Tsd.UI.Common.ButtonKind.Primary,
                        inv.PagesList.Count > 0 && _ctx.Online()))));
                if (inv.Step is InvoiceStep.Failed f)
                    panel.Children.Add(ReceivingScreens.Banner(
                        f.Timeout ? ReceivingStrings.InvoiceTimeout : ReceivingStrings.InvoiceFailed(f.Reason),
                        StatusTone.Danger, "tsd-invoice-error"));
                break;
            case InvoiceStep.Working w:
                // Uploading is shown until the recogniser reports recognising; from then on the
                // found line count is shown once it is known.
                var message = w.Recognizing
                    ? (w.LinesFound is { } n ? ReceivingStrings.InvoiceLinesFound(n) : ReceivingStrings.InvoiceRecognizing)
                    : ReceivingStrings.InvoiceUploading;
                panel.Children.Add(ReceivingScreens.Banner(message, StatusTone.Info, "tsd-invoice-working"));
                break;
            case InvoiceStep.Review review:
                panel.Children.Add(ReviewPanel(inv, review.Result));
                break;
        }
        return TsdUx.Group("tsd-receiving-invoice", panel, ReceivingStrings.InvoiceTitle);
    }

    private void AddPage(InvoiceRecognition inv)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.webp|*.*|*.*", Multiselect = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        foreach (var path in dialog.FileNames)
        {
            // The recogniser's page limit is rechecked per file, so selected files beyond it are
            // dropped without reading.
            if (!inv.CanAdd) break;
            try
            {
                var bytes = File.ReadAllBytes(path);
                // The MIME type comes only from the extension: .png and .webp map directly, and
                // everything else, including files picked through the all-files filter, is sent as
                // image/jpeg.
                var mime = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    _ => "image/jpeg",
                };
                inv.AddPage(new InvoicePhoto(bytes, mime));
            }
            catch (IOException) { /* file locked — skip */ }
        }
    }

    private UIElement ReviewPanel(InvoiceRecognition inv, InvoiceResult result)
    {
        // ??= covers a Render that reaches review before the Changed handler has seeded the
        // choices.
        var choices = _choices ??= InvoicePlan.InitialChoices(result, pid => _ctx.Snapshot.Product(_ctx.Scope, pid) is not null);
        var panel = new StackPanel();
        panel.Children.Add(TsdUx.Section(ReceivingStrings.InvoiceReviewTitle));
        if (result.DocNumber is { } doc)
            panel.Children.Add(TsdUx.Caption(ReceivingStrings.InvoiceDocNumber(doc)));
        if (result.SupplierName is { } supplier)
            panel.Children.Add(TsdUx.Caption(supplier));

        KeyboardFocusChangedEventHandler? onQtyFocus = null;
        var lines = new StackPanel();
        foreach (var line in result.Lines)
        {
            // A line without a stored choice defaults to no product and the recognised quantity,
            // or 0 when none was read.
            var choice = choices.GetValueOrDefault(line.Index) ?? new InvoiceChoice(null, line.Qty ?? 0);
            var row = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            row.Children.Add(TsdUx.Text(line.RawName, bold: true));
            // A matched line shows the snapshot product name, or the raw product id when the
            // snapshot lacks it.
            if (line.Match == InvoiceMatch.Matched && choice.ProductId is { } matched)
            {
                row.Children.Add(TsdUx.Caption(ReceivingStrings.InvoiceMatched + " · " + (_ctx.Snapshot.Product(_ctx.Scope, matched)?.Name ?? matched)));
            }
            else if (line.Candidates.Count > 0)
            {
                row.Children.Add(TsdUx.Caption(ReceivingStrings.InvoiceChoose));
                var chips = TsdUx.Wrap();
                var i = 0;
                foreach (var cand in line.Candidates)
                {
                    var p = _ctx.Snapshot.Product(_ctx.Scope, cand.ProductId);
                    // The index advances for every candidate, including ones missing from the
                    // snapshot, so chip test ids keep the candidate's position; if candidate 0 is
                    // unknown, the first chip gets index 1.
                    var index = i++;
                    if (p is null) continue;
                    var captured = cand;
                    chips.Children.Add(TsdUx.Chip(p.Name, choice.ProductId == cand.ProductId,
                        $"tsd-invoice-pick-{line.Index}-{index}", () =>
                        {
                            // Choose starts from the currently stored choice rather than the one
                            // captured when the row was drawn, then the view re-renders to move
                            // the selection.
                            choices[line.Index] = InvoicePlan.Choose(line, captured.ProductId,
                                choices.GetValueOrDefault(line.Index) ?? choice);
                            Render();
                        }));
                }
                row.Children.Add(chips);
            }
            else
            {
                row.Children.Add(TsdUx.Caption(ReceivingStrings.InvoiceNotInCatalog));
            }
            // Количество фиксируется только при потере фокуса и без посимвольной
            // фильтрации ввода.
            var qty = new TextBox
            {
                Text = ReceivingMath.FmtQty(choice.Qty),
                Width = 110,
                MinHeight = 48,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetAutomationId(qty, $"tsd-invoice-qty-{line.Index}");
            AutomationProperties.SetName(qty, TsdShellStrings.Quantity);
            // One focus handler instance is shared by every quantity box on this render.
            qty.GotKeyboardFocus += onQtyFocus ??= (_, _) => _ctx.SetTextInputActive(true);
            qty.LostKeyboardFocus += (_, _) =>
            {
                _ctx.SetTextInputActive(false);
                // A comma is treated as the decimal separator, so "2,5" becomes 2.5; negatives
                // clamp to 0, and unparseable text leaves the stored choice unchanged.
                if (double.TryParse(qty.Text.Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var typed))
                {
                    var current = choices.GetValueOrDefault(line.Index);
                    // No Render here, so the text stays as typed; the start button and empty-plan
                    // banner reflect the new quantity only on the next render.
                    choices[line.Index] = current is null
                        ? new InvoiceChoice(null, Math.Max(0, typed))
                        : current with { Qty = Math.Max(0, typed) };
                }
            };
            // The skip chip appears selected when a product is chosen but its quantity is 0 or
            // less; pressing it zeroes the quantity and keeps the product.
            var skip = TsdUx.Chip(ReceivingStrings.InvoiceSkip, choice.ProductId is not null && choice.Qty <= 0,
                $"tsd-invoice-skip-{line.Index}", () =>
                {
                    var current = choices.GetValueOrDefault(line.Index) ?? choice;
                    choices[line.Index] = current with { Qty = 0 };
                    Render();
                });
            row.Children.Add(TsdUx.Row(qty, ReceivingScreens.Pad(skip)));
            lines.Children.Add(TsdUx.Group($"tsd-invoice-line-{line.Index}", row, line.RawName));
        }
        panel.Children.Add(TsdUx.Group("tsd-invoice-review", lines, ReceivingStrings.InvoiceReviewTitle));

        // An empty plan shows a warning and keeps the start button disabled.
        var plan = InvoicePlan.Plan(choices);
        if (plan.Count == 0)
            panel.Children.Add(ReceivingScreens.Banner(ReceivingStrings.InvoicePlanEmpty, StatusTone.Warning, null));
        var start = new LoadingButton { Label = ReceivingStrings.InvoiceStart, IsLoading = _starting,
            IsEnabled = plan.Count > 0 && !_starting, MinHeight = 48, Margin = new Thickness(0, 8, 0, 0) };
        start.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        start.TestId("tsd-invoice-start");
        start.Click += async (_, _) =>
        {
            // Rendering with _starting set swaps the button to its loading state and disables it
            // before the await.
            _starting = true;
            Render();
            try
            {
                var session = await ReceivingSession.OpenInvoiceAsync(
                    _deps, result, InvoicePlan.Plan(choices), inv.FirstKey, inv.RecognitionId).ConfigureAwait(true);
                _starting = false;
                ReceivingScreens.Open(_ctx, session);
            }
            catch (JournalWriteException ex)
            {
                // On a journal write failure the flag is reset so the operator can try again, and
                // the message is stored for the error banner.
                _starting = false;
                _journalError = ex.Message;
                Render();
            }
        };
        panel.Children.Add(start);
        return panel;
    }
}
