/*
 * Builds the courier console's pages as WPF element trees from one projection of CourierUiState
 * per render, turning its flags and formatted text into rows, chips, cards and buttons. Buttons
 * send commands to _controller and change the open order or page through _nav, then usually call
 * Render so the new state is drawn at once. Long-lived controls are passed through Detach before
 * each render adds them again, and their page containers are built once and then reused.
 * Proof-of-delivery state (target order, photo, payment choice) resets when the target order or
 * the projection's state key changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Courier.Core;
using Garvora.Delivery.Format;
using Garvora.Delivery.Models;
using Garvora.Delivery.Pod;
using Garvora.Delivery.Windows.Location;
using Garvora.Delivery.Windows.Map;
using Garvora.Delivery.Windows.Pod;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Delivery.Windows.Shell;

/// <summary>
/// The console's pages, each drawn from one projection of the state: the orders list
/// (<see cref="OrdersProjection"/>) with each card's actions, the map
/// (<see cref="RouteMapProjection"/>), earnings (<see cref="EarningsProjection"/>), settings
/// (<see cref="SettingsProjection"/>), the open order's flow (<see cref="DeliveryFlowProjection"/>)
/// and its proof of delivery (<see cref="PodProjection"/>). The maps, the camera and the typed
/// fields live across renders; the rest is rebuilt from each state.
/// </summary>
public sealed partial class CourierConsoleView
{
    /// <summary>
    /// Holder for the map page's button row; only its Content is replaced each render, while the
    /// holder stays docked at the top of _mapPage.
    /// </summary>
    private readonly ContentControl _mapControls = new();
    /// <summary>
    /// Left column of the flow page; each render puts a fresh scrolled page into it, so the
    /// side-by-side panel around it never has to be rebuilt.
    /// </summary>
    private readonly ContentControl _flowDetails = new();
    /// <summary>
    /// Map beside the open order's flow, kept across renders and given new stops only when they
    /// differ from _flowStops.
    /// </summary>
    private readonly CourierMap _flowMap = new() { AutoFit = true };
    /// <summary>
    /// Holds the PodCameraView; PodPage puts a new camera here whenever the proof target order
    /// changes.
    /// </summary>
    private readonly ContentControl _podCamera = new();
    /// <summary>
    /// Holds the proof form's scrolled content, replaced on every render of PodPage.
    /// </summary>
    private readonly ContentControl _podForm = new();
    /// <summary>
    /// Reason choices for the customer-unavailable attempt, built once so the picked item survives
    /// re-renders; SendLifecycle reads it when unavailable is true.
    /// </summary>
    private readonly ComboBox _attemptReason = ReasonBox(CourierReasons.For(unavailable: true));
    /// <summary>
    /// Reason choices for returning to the venue, read by SendLifecycle when unavailable is false.
    /// </summary>
    private readonly ComboBox _returnReason = ReasonBox(CourierReasons.For(unavailable: false));
    /// <summary>
    /// One note box shared by both lifecycle commands; SendLifecycle clears it after either command
    /// is sent.
    /// </summary>
    private readonly TextBox _reasonNote = new() { MinWidth = 240 };
    /// <summary>
    /// The recipient, PIN and door fields are kept across renders so typing isn't lost; PodPage
    /// clears them when a different order's proof opens, and CompleteAsync reads them.
    /// </summary>
    private readonly TextBox _recipient = new() { MinWidth = 240 };
    private readonly TextBox _pin = new() { MinWidth = 120 };
    private readonly CheckBox _leftAtDoor = new() { Content = "Left at the door" };
    /// <summary>
    /// Page containers are created on first use (through ??= or a null check) and then reused;
    /// later renders only swap their inner content.
    /// </summary>
    private DockPanel? _mapPage, _flowPage, _podPage;
    /// <summary>
    /// The last stop lists pushed to each map, compared item by item so SetStops runs only when a
    /// list actually differs.
    /// </summary>
    private IReadOnlyList<MapStop> _mapStops = [], _flowStops = [];
    /// <summary>
    /// The last route given to the main map, compared by reference so SetRoute runs only when the
    /// projection returns a different instance.
    /// </summary>
    private RouteResult? _mapRoute;
    /// <summary>
    /// Order id the proof form is set up for; null makes the next PodPage start a fresh proof even
    /// for the same order.
    /// </summary>
    private string? _podFor;
    /// <summary>
    /// State key of the last POD projection; when PodPage sees a different key it resets _payment.
    /// </summary>
    private PodPayment.StateKey? _podKey;
    /// <summary>
    /// Payment choice and acknowledgement for the current proof, replaced with the values
    /// PodPayment.SelectMethod and Acknowledge return.
    /// </summary>
    private PodPayment.State _payment = new();
    /// <summary>
    /// JPEG bytes from the camera's PhotoTaken event; null means no photo, and that null is passed
    /// to CompleteDeliveryAsync as it is.
    /// </summary>
    private byte[]? _photo;

    // ---------- orders ----------

    private StackPanel OrdersPage(CourierUiState ui, long now)
    {
        // The page follows the projection's fields alone; now is passed through so time-dependent
        // values use the caller's clock.
        var view = OrdersProjection.Of(ui, now);
        var page = Column();
        // The banner shows SnapshotAtMs as local short time ("t" format in the current culture),
        // or the never-text when there is no snapshot time.
        if (view.SnapshotBanner)
            page.Children.Add(Text("YcSnapshotTitle: " + (view.SnapshotAtMs is { } at
                ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("t", CultureInfo.CurrentCulture)
                : "YcSnapshotNever")));
        // CourierTextKeys.Alert returns a title and an optional hint; when a hint exists the two
        // are joined with " · ".
        if (view.Alert is { } alert)
        {
            var (title, hint) = CourierTextKeys.Alert(alert, view.AlertHintIncomplete);
            page.Children.Add(Text(hint is null ? title : title + " · " + hint));
        }
        // The location prompt opens the OS settings and starts tracking in the same click; see
        // AllowLocation.
        if (view.TrackingGrantCta)
            page.Children.Add(Button("Allow location", () => AllowLocation()));
        // The empty state and the sections are separate checks, so both are drawn if the
        // projection sets both.
        if (view.Empty)
            page.Children.Add(new EmptyState
            {
                Title = CourierTextKeys.EmptyTitle(view.EmptyKind),
                Message = CourierTextKeys.EmptyHint(view.EmptyKind),
            });
        foreach (var section in view.Sections)
        {
            page.Children.Add(Text(CourierTextKeys.Section(section.Kind), "Garvora.Text.Section"));
            foreach (var card in section.Cards) page.Children.Add(Card(card, actions: true));
        }
        // Delivered-today cards are drawn with actions off, so they get no Take, Open, contact or
        // route buttons.
        if (view.DeliveredToday.Count > 0)
        {
            page.Children.Add(Text(CourierTextKeys.Section(CourierSectionKind.DeliveredToday), "Garvora.Text.Section"));
            foreach (var card in view.DeliveredToday) page.Children.Add(Card(card, actions: false));
        }
        if (view.CashToSettleText is { } cash) page.Children.Add(Text("CashToSettle: " + cash));
        // The deferred-history line appears for a partial history and for a standalone one alike.
        if (view.HistoryPartial || view.HistoryStandalone)
            page.Children.Add(Text($"HistoryPartial: {view.HistoryDeferred}"));
        return page;
    }

    private void AllowLocation()
    {
        // Tracking is asked for right after the settings page opens, without waiting for the user
        // to grant access.
        WindowsLocationSource.OpenLocationSettings();
        _controller.EnsureTracking();
    }

    /// <summary>One order card: its facts as the projection formatted them, and its actions.</summary>
    private Border Card(CourierOrderCard card, bool actions)
    {
        var o = card.Order;
        var lines = new StackPanel();
        // The header shows "#" plus the order number in invariant digits, or the order id when
        // there is no number, followed by the status chip and the elapsed text.
        lines.Children.Add(Row(
            Text("#" + (o.OrderNumber?.ToString(CultureInfo.InvariantCulture) ?? o.OrderId), "Garvora.Text.Title"),
            new StatusChip { Label = CourierTextKeys.Status(card.Status), Tone = ToneOf(card.Accent) },
            Text(card.Elapsed, "Garvora.Text.Caption")));
        // Skips null, empty or whitespace text, so missing fields leave no blank rows in the card.
        void Line(string? text)
        {
            if (!string.IsNullOrWhiteSpace(text)) lines.Children.Add(Text(text));
        }
        if (card.Urgency is { } urgency) Line(CourierTextKeys.Urgency(urgency));
        // A returning order shows the venue name, address and missing-coordinates hint in place of
        // the customer address and distance.
        if (card.Returning)
        {
            Line(card.VenueName);
            Line(card.VenueAddress);
            if (card.VenueNoCoords) Line("LcVenueNoCoords");
        }
        else
        {
            Line(card.Address);
            // Distance has one decimal in the current culture; for example 3.456 shows as "3.5
            // km", or "3,5 km" where the comma is the decimal separator.
            if (card.DistanceKm is { } km) Line(km.ToString("0.0", CultureInfo.CurrentCulture) + " km");
            if (card.NoCoords) Line("NoCoords");
        }
        Line(card.CustomerName);
        Line(card.Phone);
        foreach (var note in card.Notes) Line(note);
        // This line is always added, because the joined text is never blank even when both parts
        // are empty.
        Line(CourierTextKeys.Payment(card.Payment) + " · " + card.TotalText);
        Line(card.ItemsPreview);
        // The lifecycle line appears only when the lifecycle maps to text, and WaitUntil is
        // appended to it.
        if (CourierTextKeys.LifecycleLine(card.Lifecycle) is { } line) Line(line + " " + card.WaitUntil);
        if (card.LifecycleAction is { } state) Line(CourierTextKeys.LifecycleState(state));
        if (card.Stale) Line("Stale");
        if (card.Queued) Line("Queued");
        // The pending row and its recheck button are added before the actions check, so they also
        // appear on cards drawn without actions.
        if (card.Pending is { } pending)
            lines.Children.Add(Row(Text(CourierTextKeys.PendingTitle(pending)),
                Button("CheckOrderState", () => _controller.RecheckPending(o.OrderId))));
        if (actions)
        {
            var row = Row();
            // Take appears only when it is the primary action; it is disabled unless TakeState is
            // Enabled, and NeedsFreshData adds a hint beside it.
            if (card.Primary == CourierPrimaryAction.Take)
            {
                row.Children.Add(Button("Take", () => _controller.TakeOrder(o), card.TakeState == CourierTakeState.Enabled, primary: true));
                if (card.TakeState == CourierTakeState.NeedsFreshData) row.Children.Add(Text("TakeNeedsFreshData"));
            }
            // Open selects the order in _nav and re-renders at once; it is styled as primary when
            // the card's primary action is Open.
            row.Children.Add(Button("Open", () => { _nav.OpenOrder(o.OrderId); Render(); },
                primary: card.Primary == CourierPrimaryAction.Open));
            if (card.Nav is { } nav) row.Children.Add(Button("Navigate", () => Navigate(nav)));
            if (card.TelUri is { } tel) row.Children.Add(Button("Call", () => Open(tel)));
            if (card.WhatsAppUrl is { } wa) row.Children.Add(Button("WhatsApp", () => Open(wa)));
            // Both route buttons call the same toggle; InRoute picks the remove label, and
            // otherwise the add button shows only if CanAddToRoute.
            if (card.InRoute) row.Children.Add(Button("Remove from route", () => _controller.ToggleRouteSelection(o.OrderId)));
            else if (card.CanAddToRoute) row.Children.Add(Button("Add to route", () => _controller.ToggleRouteSelection(o.OrderId)));
            lines.Children.Add(row);
        }
        // Queued cards are drawn at 60% opacity.
        var border = new Border { Child = lines, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(12),
            Opacity = card.Queued ? 0.6 : 1 };
        // A resource reference, so the card picks up a new style if the theme resource is
        // replaced.
        border.SetResourceReference(StyleProperty, "Garvora.Card");
        return border;
    }

    /// <summary>
    /// Maps the projection's accent to a chip tone; any accent not listed falls back to Neutral.
    /// </summary>
    private static StatusTone ToneOf(CourierAccent accent) => accent switch
    {
        CourierAccent.Delivering => StatusTone.Info,
        CourierAccent.Warn => StatusTone.Danger,
        CourierAccent.AwaitingPickup => StatusTone.Warning,
        CourierAccent.Delivered => StatusTone.Success,
        _ => StatusTone.Neutral,
    };

    // ---------- the open order's flow ----------

    private FrameworkElement FlowPage(CourierUiState ui, long now)
    {
        // Precondition: _nav.SelectedOrderId is set and the projection returns a flow for it,
        // since both are null-forgiven here.
        var flow = DeliveryFlowProjection.Of(ui, _nav.SelectedOrderId!, now)!;
        var o = flow.Order;
        // The Back button closes the order in _nav and re-renders; the chip reuses
        // OrdersProjection's status and accent mapping, so it matches the order's card.
        var page = Column(Row(Button("Back to orders", () => { _nav.CloseOrder(); Render(); }),
            Text("#" + (o.OrderNumber?.ToString(CultureInfo.InvariantCulture) ?? o.OrderId), "Garvora.Text.Title"),
            new StatusChip { Label = CourierTextKeys.Status(OrdersProjection.StatusOf(o.Status)), Tone = ToneOf(OrdersProjection.AccentOf(o.Status)) },
            Text(flow.Step.ToString())));
        void Line(string? text)
        {
            if (!string.IsNullOrWhiteSpace(text)) page.Children.Add(Text(text));
        }
        if (flow.TrackBanner is { } track) Line(CourierTextKeys.TrackPublish(track));
        // When ShowAddress is set the customer address is shown; otherwise the venue address and
        // its no-coordinates hint take its place.
        if (flow.ShowAddress) Line(o.Address);
        else
        {
            Line(flow.VenueNav.AddressText);
            if (flow.VenueNav.ShowNoCoordsHint) Line("LcVenueNoCoords");
        }
        if (flow.ReturningCancelled) Line("LcReturningCancelled");
        // An unavailable order shows the wait deadline, worded as over once Overdue is set.
        if (flow.Unavailable) Line((flow.Overdue ? "LcWaitOver " : "LcWaitUntil ") + flow.WaitUntil);
        Line(o.CustomerName);
        foreach (var note in flow.Notes) Line(note);
        if (flow.Cod is { } cod) Line(CourierTextKeys.PodPayment(cod) + " " + flow.CodAmountText);
        // The lifecycle row offers recheck and dismiss only where the projection allows each of
        // them.
        if (flow.LifecycleAction is { } state)
        {
            var row = Row(Text(CourierTextKeys.LifecycleState(state)));
            if (flow.CanRecheckLifecycle) row.Children.Add(Button("CheckOrderState", () => _controller.RecheckLifecycle(o.OrderId)));
            if (flow.CanDismissLifecycle) row.Children.Add(Button("OK", () => _controller.DismissLifecycle(o.OrderId)));
            page.Children.Add(row);
        }
        if (flow.Pending is { } pending)
            page.Children.Add(Row(Text(CourierTextKeys.PendingTitle(pending)),
                Button("CheckOrderState", () => _controller.RecheckPending(o.OrderId))));
        if (flow.Queued) Line("Queued");

        var actions = Row();
        // Only the Take and PickUp steps get a button here; the later actions come from the flags
        // below.
        switch (flow.Step)
        {
            case CourierFlowStep.Take:
                actions.Children.Add(Button("Take", () => _controller.TakeOrder(o), flow.CanTake, primary: true));
                break;
            case CourierFlowStep.PickUp:
                actions.Children.Add(Button("Picked up", () => _controller.MarkPickedUp(o), primary: true));
                break;
        }
        if (flow.ShowComplete)
        {
            // Complete delivery opens the proof page instead of completing at once, and is
            // disabled while a lifecycle command is busy.
            actions.Children.Add(Button("Complete delivery", () => { _nav.OpenPod(o.OrderId); Render(); }, !flow.LifecycleBusy, primary: true));
            // When cash is to be collected, there is one button per selectable method, and each
            // records payment through MarkPaid.
            if (flow.Cod is CodCollection.Collect)
                foreach (var method in PodPayment.SelectableMethods)
                    actions.Children.Add(Button(CourierTextKeys.PodMethod(method)!, () => _controller.MarkPaid(o, method)));
        }
        if (flow.ShowLegacyReturn) actions.Children.Add(Button("Return the order", () => _controller.ReturnOrder(o)));
        if (flow.Nav is { } nav) actions.Children.Add(Button("Navigate", () => Navigate(nav)));
        if (flow.Phone is { } phone)
        {
            // Call and WhatsApp appear only when DeliveryIntents can build a URI from the phone
            // number.
            if (DeliveryIntents.TelUri(phone) is { } tel) actions.Children.Add(Button("Call", () => Open(tel)));
            if (DeliveryIntents.WhatsAppUrl(phone) is { } wa) actions.Children.Add(Button("WhatsApp", () => Open(wa)));
        }
        if (flow.VenuePhone is { } venuePhone && DeliveryIntents.TelUri(venuePhone) is { } venueTel)
            actions.Children.Add(Button("Call the venue", () => Open(venueTel)));
        page.Children.Add(actions);

        // The reason boxes and note are fields, so the picked reason and the typed note survive
        // the re-render that each state change triggers.
        if (flow.ShowLifecycleButtons)
        {
            page.Children.Add(Text("Reason note"));
            page.Children.Add(Detach(_reasonNote));
            page.Children.Add(Row(Detach(_attemptReason), Button("LcCustomerUnavailable", () => SendLifecycle(o.OrderId, unavailable: true),
                !flow.LifecycleBusy)));
            page.Children.Add(Row(Detach(_returnReason), Button("Return to venue", () => SendLifecycle(o.OrderId, unavailable: false),
                !flow.LifecycleBusy)));
        }

        var stops = flow.Stops.Select(ToMapStop).ToList();
        // The field is updated in the same expression that pushes the stops, so an unchanged list
        // on later renders leaves the map alone.
        if (!stops.SequenceEqual(_flowStops)) _flowMap.SetStops(_flowStops = stops);
        _flowMap.SetMyLocation(ui.LastLocation);
        _flowDetails.Content = Scroll(page);
        // Only the left content changes per render; the side-by-side panel is built on the first
        // call and returned again afterwards.
        return _flowPage ??= SideBySide(_flowDetails, _flowMap);
    }

    /// <summary>The attempt or return command with the reason picked and the note, on the
    /// decision snapshot of the order as the courier sees it now.</summary>
    private void SendLifecycle(string orderId, bool unavailable)
    {
        // When the projection gives no snapshot, the state is refreshed and nothing is sent, and
        // the typed note is kept.
        if (DeliveryFlowProjection.ReasonFormSnapshot(_controller.Ui, orderId, NowMs()) is not { } snapshot)
        {
            _controller.Refresh();
            return;
        }
        // The reason code comes from the selected item's Tag; ReasonBox selects index 0, so an
        // item is selected whenever the code list is not empty.
        var reason = (string)((ComboBoxItem)(unavailable ? _attemptReason : _returnReason).SelectedItem).Tag;
        var note = CourierReasons.ClampNote(_reasonNote.Text);
        if (unavailable) _controller.ReportCustomerUnavailable(snapshot, reason, note);
        else _controller.ReturnToVenue(snapshot, reason, note);
        // The note is cleared only after a command was sent.
        _reasonNote.Clear();
    }

    /// <summary>
    /// Each item shows the localized reason text and carries the raw code in Tag, which
    /// SendLifecycle sends.
    /// </summary>
    private static ComboBox ReasonBox(IReadOnlyList<string> codes) => new()
    {
        MinWidth = 200,
        Margin = new Thickness(0, 4, 8, 4),
        ItemsSource = codes.Select(code => new ComboBoxItem { Content = CourierTextKeys.Reason(code), Tag = code }).ToList(),
        SelectedIndex = 0,
    };

    // ---------- proof of delivery ----------

    private FrameworkElement PodPage(CourierUiState ui, long now)
    {
        // PodTargetOf resolves the order behind _nav.PodOrderId; ui.MySub is null-forgiven, so it
        // must be set here.
        var order = CourierAssignments.PodTargetOf(_nav.PodOrderId, ui.Orders, ui.MySub!, now).Order;
        // Comparing with _podFor resets the camera and fields only when a different order's proof
        // opens, not on every render.
        if (_podFor != order.OrderId)
        {
            // A new proof starts clean: its own camera, no photo, empty fields.
            _podFor = order.OrderId;
            _photo = null;
            _recipient.Clear();
            _pin.Clear();
            _leftAtDoor.IsChecked = false;
            var camera = new PodCameraView();
            // Camera events store or drop the photo and queue a render rather than rendering at
            // once.
            camera.PhotoTaken += jpeg => { _photo = jpeg; QueueRender(); };
            camera.PhotoCleared += () => { _photo = null; QueueRender(); };
            _podCamera.Content = camera;
        }
        // If the new state key differs from the last one, including the first time a key appears,
        // payment resets and the projection is rebuilt so it reflects the cleared choice.
        var pod = PodProjection.Of(order, _payment, _photo is not null, _nav.PodBusy);
        if (pod.StateKey != _podKey)
        {
            _podKey = pod.StateKey;
            _payment = new PodPayment.State();
            pod = PodProjection.Of(order, _payment, _photo is not null, _nav.PodBusy);
        }
        var form = Column(
            Text("#" + (order.OrderNumber?.ToString(CultureInfo.InvariantCulture) ?? order.OrderId), "Garvora.Text.Title"),
            Text(CourierTextKeys.PodPayment(pod.Plan) + " " + pod.AmountText));
        if (pod.ShowMethodChoice)
        {
            // Radio buttons are rebuilt each render with IsChecked taken from _payment; checking
            // one stores the new payment state and queues a render.
            foreach (var method in PodPayment.SelectableMethods)
            {
                var choice = new RadioButton { Content = CourierTextKeys.PodMethod(method), GroupName = "pod-method",
                    IsChecked = _payment.SelectedMethod == method, Margin = new Thickness(0, 4, 0, 4) };
                choice.Checked += (_, _) => { _payment = PodPayment.SelectMethod(_payment, method); QueueRender(); };
                form.Children.Add(choice);
            }
            // Each click writes the box's checked state into _payment, with null counted as
            // unchecked.
            var acknowledged = new CheckBox { Content = "PaymentCollected", IsChecked = _payment.Acknowledged, Margin = new Thickness(0, 4, 0, 4) };
            acknowledged.Click += (_, _) => { _payment = PodPayment.Acknowledge(_payment, acknowledged.IsChecked == true); QueueRender(); };
            form.Children.Add(acknowledged);
        }
        form.Children.Add(Text("Recipient"));
        form.Children.Add(Detach(_recipient));
        form.Children.Add(Detach(_leftAtDoor));
        form.Children.Add(Text("PIN"));
        form.Children.Add(Detach(_pin));
        form.Children.Add(Text(pod.HasPhoto ? "Photo taken" : "No photo yet"));
        // Confirm starts CompleteAsync without awaiting it, passing the method this render
        // computed; Cancel re-renders only when ClosePod reports it closed, and is disabled while
        // busy.
        form.Children.Add(Row(
            Button("Confirm delivery", () => _ = CompleteAsync(order, pod.EmittedMethod), pod.CanConfirm, primary: true),
            Button("Cancel", () => { if (_nav.ClosePod()) Render(); }, !pod.Busy)));
        if (pod.Busy) form.Children.Add(Text("Sending…"));
        _podForm.Content = Scroll(form);
        return _podPage ??= SideBySide(_podForm, _podCamera);
    }

    /// <summary>Delivers with the photo, recipient, door and PIN and the collected method; the
    /// proof closes only when the controller says the delivery landed.</summary>
    private async Task CompleteAsync(CourierOrder order, string? method)
    {
        // BeginPod followed by Render draws the busy state before the await.
        _nav.BeginPod();
        Render();
        var close = false;
        try
        {
            // A blank recipient or PIN is sent as null and anything else is trimmed, so "  12 "
            // goes out as "12".
            close = await _controller.CompleteDeliveryAsync(order, _photo,
                string.IsNullOrWhiteSpace(_recipient.Text) ? null : _recipient.Text.Trim(),
                _leftAtDoor.IsChecked == true,
                string.IsNullOrWhiteSpace(_pin.Text) ? null : _pin.Text.Trim(), method);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except out-of-memory leaves close false and sets the message, so the
            // proof stays open with its fields intact.
            _message = "ActionNotSaved";
        }
        finally
        {
            // EndPod always runs; only a delivery that landed clears _podFor, so the next proof
            // for any order starts fresh.
            _nav.EndPod(close);
            if (close) _podFor = null;
            // The await can finish after the view is disposed, and then no render is attempted.
            if (!_disposed) Render();
        }
    }

    // ---------- map ----------

    private FrameworkElement MapPage(CourierUiState ui)
    {
        var view = RouteMapProjection.Of(ui);
        var stops = view.Stops.Select(ToMapStop).ToList();
        // Stops, route and location all go to the long-lived _map; the stops only when they
        // differ, and the route only for a new instance (a null route passes null coordinates).
        if (!stops.SequenceEqual(_mapStops)) _map.SetStops(_mapStops = stops);
        if (!ReferenceEquals(view.Route, _mapRoute)) _map.SetRoute((_mapRoute = view.Route)?.Coordinates);
        _map.SetMyLocation(ui.LastLocation);
        // The controls are rebuilt each render with their enabled states from the projection;
        // Create and Optimize differ only in the optimize flag.
        var controls = Row(
            Button("Create route", () => _controller.BuildRoute(optimize: false), view.CanBuild, primary: true),
            Button("Optimize route", () => _controller.BuildRoute(optimize: true), view.CanOptimize),
            Button("Clear route", _controller.ClearRoute, view.CanClear),
            Text($"Stops: {view.StopCount}"));
        if (view.Loading) controls.Children.Add(Text("Loading…"));
        if (view.Route is { } route)
            controls.Children.Add(Text($"{route.DistanceKm.ToString("0.0", CultureInfo.CurrentCulture)} km · {route.DurationMin} min"));
        if (view.Error is { } error) controls.Children.Add(Text(CourierTextKeys.RouteError(error)));
        if (view.Empty) controls.Children.Add(Text("No places to show"));
        controls.Margin = new Thickness(16, 8, 16, 8);
        _mapControls.Content = controls;
        // The dock panel is assembled once with the controls docked on top and the map filling the
        // rest; later renders only swap _mapControls.Content.
        if (_mapPage is null)
        {
            _mapPage = new DockPanel();
            DockPanel.SetDock(_mapControls, Dock.Top);
            _mapPage.Children.Add(_mapControls);
            _mapPage.Children.Add(_map);
        }
        return _mapPage;
    }

    /// <summary>A route stop opens its order while that order is still live.</summary>
    private void OnStopClicked(string stopId)
    {
        // A null from OrderToOpen ignores the click; otherwise the order opens and the view
        // re-renders.
        if (RouteMapProjection.OrderToOpen(_controller.Ui, stopId) is not { } orderId) return;
        _nav.OpenOrder(orderId);
        Render();
    }

    /// <summary>
    /// Converts projection stops to map stops; any kind other than restaurant or courier is drawn
    /// as an order.
    /// </summary>
    private static MapStop ToMapStop(CourierMapStop s) => new(s.Id, new LatLng(s.Lat, s.Lng), s.Kind switch
    {
        CourierMapStopKind.Restaurant => MapStopKind.Restaurant,
        CourierMapStopKind.Courier => MapStopKind.Courier,
        _ => MapStopKind.Order,
    }, s.Label, s.Status, s.Selected);

    // ---------- earnings and settings ----------

    private StackPanel EarningsPage(CourierUiState ui)
    {
        var e = EarningsProjection.Of(ui);
        var page = Column(
            Text("SectionDeliveredToday: " + e.DeliveredCount, "Garvora.Text.Title"),
            Text("Tips: " + e.TipsText),
            Text("CashToSettle: " + e.CashToSettleText),
            Text("Distance: " + e.DistanceKm.ToString("0.0", CultureInfo.CurrentCulture) + " km"));
        // One line per history order: its number, the price formatted by DeliveryFormat in its
        // currency, and DeliveredAt as given.
        foreach (var o in e.History)
            page.Children.Add(Text($"#{o.OrderNumber} · {DeliveryFormat.FormatPrice(o.Total, o.Currency)} · {o.DeliveredAt}"));
        if (e.HistoryPartial) page.Children.Add(Text($"HistoryPartial: {e.HistoryDeferred}"));
        return page;
    }

    private StackPanel SettingsPage(CourierUiState ui)
    {
        // autostart is passed as null here.
        var s = SettingsProjection.Of(_prefs, ui, autostart: null, _version);
        var page = Column(Text(s.MyName, "Garvora.Text.Title"), Text("Navigation app", "Garvora.Text.Section"));
        foreach (var app in s.NavApps)
        {
            var choice = new RadioButton { Content = app.Label, GroupName = "nav-app", IsChecked = app.Selected, Margin = new Thickness(0, 4, 0, 4) };
            // Preference clicks write straight to _prefs and do not call Render.
            choice.Checked += (_, _) => _prefs.SetNavApp(app.Id);
            page.Children.Add(choice);
        }
        var share = new CheckBox { Content = "Share my location while online", IsChecked = s.ShareLocation, Margin = new Thickness(0, 8, 0, 8) };
        share.Click += (_, _) => _prefs.SetShareLocation(share.IsChecked == true);
        page.Children.Add(share);
        page.Children.Add(Button("Location settings", () => WindowsLocationSource.OpenLocationSettings()));
        page.Children.Add(Text("Version " + s.Version, "Garvora.Text.Caption"));
        // Sign-out is started without awaiting it.
        page.Children.Add(Button("Sign out", () => _ = _controller.SignOutAsync()));
        return page;
    }

    /// <summary>
    /// Gives the side pane a width of 420 and docks it left; the fill element is added last, so it
    /// takes the remaining space.
    /// </summary>
    private static DockPanel SideBySide(FrameworkElement side, FrameworkElement fill)
    {
        var panel = new DockPanel();
        side.Width = 420;
        DockPanel.SetDock(side, Dock.Left);
        panel.Children.Add(side);
        panel.Children.Add(fill);
        return panel;
    }
}
