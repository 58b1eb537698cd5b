/*
 * Builds a button panel over one list that mixes category rows (Tag is the category) and dish rows
 * (Tag is the category and dish pair). Current and CurrentCategory read the selection back from
 * those tags, and the venue comes from the voice host. Most buttons write, report and call
 * LoadAsync, which first sends queued offline changes, then reloads categories, portions and
 * channels and redraws. Membership and option-stop writes that fail offline are queued in JSON
 * files under root. Photo enhance keeps one session per dish photo.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Images;
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.PhotoEnhance;
using Garvora.Business.Voice;
using Microsoft.Win32;

namespace Garvora.App.Business;

/// <summary>
/// The menu tab: the categories and dishes of <see cref="MenuRepository"/> at the selected venue, with the
/// dish's quick price and stop (<see cref="MenuQuick"/>), the category's bulk price change (<see cref="MenuBulk"/>),
/// its portion counter (<see cref="PortionsController"/>), its web channel (<see cref="ChannelController"/>), its
/// photo (<see cref="ImageRepository"/>, written to the dish) and the photo's AI enhance (<see cref="PhotoEnhanceSession"/>:
/// priced and confirmed, followed, cancelled while it may be, applied and reverted; starts left from before resent when
/// the tab opens); through the back office's <see cref="BusinessHostApis"/> the
/// dish's membership of the venue (<see cref="MembershipWriter"/>) and its options' stops (<see cref="OptionStopWriter"/>),
/// each queued while offline (<see cref="MembershipOutbox"/>, <see cref="OptionStopOutbox"/>) and sent when the tab loads;
/// the menu's other writes through <see cref="MenuDishJobs"/>: a dish made and edited, its stock fields, dishes and
/// categories moved up, a category's photo, the custom menus.
/// </summary>
internal sealed class MenuTab : DockPanel, IDisposable
{
    private readonly MenuRepository _menu;
    private readonly RepositoryVoiceHost _voice;
    private readonly ImageRepository _images;
    private readonly PortionsController _portions;
    private readonly ChannelController _channels;
    private readonly PhotoEnhanceJobs _enhance;
    private readonly BusinessEnv _env;
    private readonly BusinessHostApis _host;
    private readonly OfflineQueueStore<QueuedMembership> _memberships;
    private readonly OfflineQueueStore<QueuedOptionStop> _optionStops;
    /// <summary>
    /// Its token goes only to the resume of enhance jobs, so cancelling it in Dispose stops
    /// following those jobs.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// One session at a time, tied to one dish photo. EnhanceAsync closes it and opens another when
    /// a different dish's photo is asked for.
    /// </summary>
    private PhotoEnhanceSession? _session;
    private readonly ComboBox _options = new() { MinWidth = 140, DisplayMemberPath = nameof(OptionRef.Label) };
    /// <summary>
    /// The selected dish's option stops as parsed from its canon. Each write replaces them, and so
    /// does an edit applied locally while offline, so the next toggle reads the state just set.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _stops = new Dictionary<string, IReadOnlyDictionary<string, string>>();
    private readonly ListBox _dishes = new();
    private readonly TextBox _price = new() { Width = 90 };
    private readonly TextBox _percent = new() { Width = 60 };
    private readonly TextBox _count = new() { Width = 60 };
    private readonly TextBox _name = new() { Width = 120 };
    private readonly TextBox _dishName = new() { Width = 120, ToolTip = "Dish name" };
    private readonly TextBox _description = new() { Width = 160, ToolTip = "Description" };
    private readonly TextBox _unit = new() { Width = 40, ToolTip = "Unit: " + string.Join(", ", DishProductAttrs.InventoryUnits) };
    private readonly TextBox _barcode = new() { Width = 110, ToolTip = "Barcode" };
    private readonly TextBox _minQty = new() { Width = 50, ToolTip = "Minimum" };
    private readonly TextBox _par = new() { Width = 50, ToolTip = "Par level" };
    private readonly TextBox _shelfLife = new() { Width = 40, ToolTip = "Shelf life, days" };
    private readonly TextBox _customMenu = new() { Width = 100, ToolTip = "Custom menu" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private IReadOnlyList<CategorySummary> _categories = [];
    /// <summary>The stock record read for a dish (null when none was read); Save stock keeps the fields the tab doesn't show.</summary>
    private (string DishId, DishProductAttrs? Attrs) _stock;

    public MenuTab(BusinessEnv env, RepositoryVoiceHost voice, BusinessHostApis host, string root, HttpClient http)
    {
        _env = env;
        _host = host;
        _voice = voice;
        // Locale is a delegate, so the repository reads the voice host's locale at each call
        // rather than the one at construction.
        _menu = new MenuRepository(env) { Locale = () => voice.Locale };
        _images = new ImageRepository(env);
        _portions = new PortionsController(new SessionPortionsStore(env));
        _channels = new ChannelController(new ChannelsRepository(env, new LocationsRepository(env)));
        var enhanceStore = Path.Combine(root, "photo-enhance");
        // The enhance folder is created before the job file path under it is handed to the layer.
        Directory.CreateDirectory(enhanceStore);
        _enhance = PhotoEnhanceLayer.Create(env, Path.Combine(enhanceStore, "jobs.json"), http);
        // Each outbox is a JSON file under root/menu, encoded and decoded by its own outbox type.
        _memberships = new(Path.Combine(root, "menu", "membership-outbox.json"), MembershipOutbox.Encode, MembershipOutbox.Decode);
        _optionStops = new(Path.Combine(root, "menu", "option-stop-outbox.json"), OptionStopOutbox.Encode, OptionStopOutbox.Decode);
        var actions = new WrapPanel { Margin = new Thickness(4) };
        actions.Children.Add(Action("Refresh", LoadAsync));
        actions.Children.Add(_price);
        actions.Children.Add(Action("Set price", SetPriceAsync));
        actions.Children.Add(Action("Stop / restore", ToggleStopAsync));
        actions.Children.Add(_count);
        actions.Children.Add(Action("Set portions", SetPortionsAsync));
        actions.Children.Add(Action("Hide / show on web", ToggleWebAsync));
        actions.Children.Add(Action("In / out of venue", ToggleVenueAsync));
        actions.Children.Add(_options);
        actions.Children.Add(Action("Stop / restore option", ToggleOptionAsync));
        actions.Children.Add(Action("Photo…", UploadPhotoAsync));
        actions.Children.Add(Action("Enhance photo", EnhanceAsync));
        actions.Children.Add(Action("Cancel enhance", async () =>
        {
            if (_session?.CanCancel() == true) await _session.CancelAsync();
            else _status.Text = "Photo enhance: nothing to cancel now";
        }));
        // With no session open, these two buttons do nothing.
        actions.Children.Add(Action("Apply enhanced", () => _session?.ApplyAsync() ?? Task.CompletedTask));
        actions.Children.Add(Action("Revert photo", () => _session?.UndoApplyAsync() ?? Task.CompletedTask));
        actions.Children.Add(Action("Delete dish", async () =>
        {
            if (Current is { } cur) Report(await _menu.DeleteDishAsync(cur.Category.Id, cur.Dish.Id));
            await LoadAsync();
        }));
        actions.Children.Add(_name);
        actions.Children.Add(Action("Add category", async () =>
        {
            if (string.IsNullOrWhiteSpace(_name.Text)) return;
            // The new category's id is the first 12 hex digits of a fresh GUID. The count of
            // categories loaded is passed as the last argument.
            Report(await _menu.CreateCategoryAsync(Guid.NewGuid().ToString("N")[..12], _name.Text.Trim(), null, _categories.Count));
            await LoadAsync();
        }));
        actions.Children.Add(Action("Rename category", async () =>
        {
            if (CurrentCategory is not { } cat || string.IsNullOrWhiteSpace(_name.Text)) return;
            // The name in the box replaces the category's name, and its existing translations are
            // passed through unchanged.
            Report(await _menu.RenameCategoryAsync(cat.Id, _name.Text.Trim(), cat.NameTranslations));
            await LoadAsync();
        }));
        actions.Children.Add(Action("Delete category", async () =>
        {
            if (CurrentCategory is { } cat) Report(await _menu.DeleteCategoryAsync(cat.Id));
            await LoadAsync();
        }));
        actions.Children.Add(_percent);
        actions.Children.Add(Action("Category price %", BulkPriceAsync));
        actions.Children.Add(_dishName);
        actions.Children.Add(_description);
        actions.Children.Add(Action("Add dish", async () =>
        {
            if (CurrentCategory is not { } cat) return;
            // The price box is parsed as the new dish's price; an entry ParsePrice rejects passes
            // null.
            Report(await MenuDishJobs.CreateDishAsync(_menu, cat, _dishName.Text, MenuQuick.ParsePrice(_price.Text), _env.NowIso(), _voice.Locale));
            await LoadAsync();
        }));
        actions.Children.Add(Action("Save dish", async () =>
        {
            if (Current is not { } cur) return;
            Report(await MenuDishJobs.EditDishAsync(_menu, cur.Category.Id, cur.Dish, _dishName.Text, _description.Text,
                MenuQuick.ParsePrice(_price.Text), _env.NowIso(), _voice.Locale));
            await LoadAsync();
        }));
        foreach (var box in new[] { _unit, _barcode, _minQty, _par, _shelfLife }) actions.Children.Add(box);
        actions.Children.Add(Action("Save stock", async () =>
        {
            if (Current is not { } cur) return;
            // With no record read, the boxes hold defaults: they are written only while there is still none stored.
            var loaded = _stock.DishId == cur.Dish.Id ? _stock.Attrs : null;
            // With no record cached for this dish, a read is tried. If a record is found now, the
            // defaults in the boxes would overwrite it, so the save stops.
            if (loaded is null && await _menu.LoadDishProductAttrsAsync(cur.Dish.Id) is not null)
            {
                _status.Text = "Stock not saved: it couldn't be read; select the dish again";
                return;
            }
            // A loaded record keeps the fields the tab doesn't show; with none, a default record
            // is used. The shelf-life cast drops any fraction, e.g. "7.9" gives 7.
            var attrs = (loaded ?? new DishProductAttrs()) with { Unit = _unit.Text.Trim(),
                MinQty = Number(_minQty), ParLevel = Number(_par), Barcode = _barcode.Text, ShelfLifeDays = (int?)Number(_shelfLife) };
            var saved = await MenuDishJobs.SaveStockAsync(_menu, cur.Dish, attrs);
            // The cache takes the saved record only on success, so a later save starts from what
            // is stored.
            if (saved.Success) _stock = (cur.Dish.Id, attrs);
            Report(saved);
        }));
        actions.Children.Add(Action("Dish up", async () =>
        {
            // Report runs only when the job returns a result, and the list reloads either way.
            if (Current is { } cur && await MenuDishJobs.DishUpAsync(_menu, cur.Category, cur.Dish) is { } moved) Report(moved);
            await LoadAsync();
        }));
        actions.Children.Add(Action("Category up", async () =>
        {
            if (CurrentCategory is { } cat && await MenuDishJobs.CategoryUpAsync(_menu, _categories, cat) is { } moved) Report(moved);
            await LoadAsync();
        }));
        actions.Children.Add(Action("Category photo…", UploadCategoryPhotoAsync));
        actions.Children.Add(_customMenu);
        actions.Children.Add(Action("In / out of custom menu", async () =>
        {
            if (Current is { } cur) _status.Text = await MenuDishJobs.ToggleCustomMenuAsync(_menu, _customMenu.Text, cur.Dish.Id, _voice.Locale);
        }));
        SetDock(actions, Dock.Top);
        SetDock(_status, Dock.Bottom);
        Children.Add(actions);
        Children.Add(_status);
        Children.Add(_dishes);
        _dishes.SelectionChanged += async (_, _) =>
        {
            // A dish's boxes are emptied first, so a failed read leaves none of the dish selected before.
            if (Current is not null)
                _dishName.Text = _description.Text = _price.Text = _unit.Text = _barcode.Text = _minQty.Text = _par.Text = _shelfLife.Text = "";
            // Options load before the dish's fields. Each drops its result if the selection moved
            // on while it awaited.
            try
            {
                await LoadOptionsAsync();
                await ShowDishAsync();
            }
            catch (Exception e) { _status.Text = e.Message; }
        };
        // A price or stop changed by voice shows here while the tab is open.
        Loaded += (_, _) => _voice.EditorsRefreshed += Reload;
        Unloaded += (_, _) => _voice.EditorsRefreshed -= Reload;
        // The first load and the resume of enhance jobs run when the tab is shown. The resume runs
        // even when the load failed, because the load's exception is caught first.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception e) { _status.Text = e.Message; }
            await ResumeEnhanceAsync();
        };
    }

    private string? LocationId => _voice.Selected?.Id;

    /// <summary>
    /// Only a dish row's tag is a (category, dish) tuple; a category row or no selection gives
    /// null.
    /// </summary>
    private (CategorySummary Category, DishSummary Dish)? Current =>
        _dishes.SelectedItem is ListBoxItem { Tag: (CategorySummary c, DishSummary d) } ? (c, d) : null;

    /// <summary>The selected category's row, else the selected dish's category.</summary>
    private CategorySummary? CurrentCategory => _dishes.SelectedItem is ListBoxItem { Tag: CategorySummary c } ? c : Current?.Category;

    /// <summary>
    /// Every button's work is wrapped so that an exception only lands in the status line and
    /// doesn't escape the async click handler.
    /// </summary>
    private Button Action(string text, Func<Task> run)
    {
        var button = new Button { Content = text, Margin = new Thickness(2) };
        button.Click += async (_, _) =>
        {
            try { await run(); }
            catch (Exception e) { _status.Text = e.Message; }
        };
        return button;
    }

    private async Task LoadAsync()
    {
        // Queued offline changes go first, so the reload already shows any that were sent.
        await SendQueuedAsync();
        await _menu.LoadCategoriesAsync(s => Dispatcher.Invoke(() => Show(s.Value)));
        if (LocationId is { } loc)
        {
            // With a venue selected, portions and channels are refreshed and the same categories
            // drawn again so their counters appear.
            await _portions.RefreshAsync(loc);
            await _channels.RefreshAsync(loc, platforms: false);
            Show(_categories);
        }
    }

    private void Reload() => Dispatcher.BeginInvoke(async () =>
    {
        try { await LoadAsync(); }
        catch (Exception e) { _status.Text = e.Message; }
    });

    private void Show(IReadOnlyList<CategorySummary> categories)
    {
        _categories = categories;
        _dishes.Items.Clear();
        // Portion counters exist only with a venue selected; without one no dish shows portions.
        var counters = LocationId is { } loc ? _portions.EntryOf(loc).Counters : null;
        foreach (var c in categories)
        {
            _dishes.Items.Add(new ListBoxItem { Content = c.Name, FontWeight = FontWeights.Bold, Tag = c });
            foreach (var d in c.Items)
            {
                // Price and stop are read for the selected venue, and a dish with no effective
                // price shows a dash.
                var price = MenuQuick.EffectivePrice(d, LocationId) is { } p ? MenuQuick.FormatNumber(p) : "—";
                var stop = MenuQuick.StopStateOf(d, LocationId) is not null ? "  [stopped]" : "";
                // Portions show as left/set, e.g. 3 of 10 left shows "portions 3/10".
                var left = counters?.GetValueOrDefault(d.Id) is { } n ? $"  portions {n.Left}/{n.Set}" : "";
                _dishes.Items.Add(new ListBoxItem { Content = $"   {d.Name}  {price}{stop}{left}", Tag = (c, d) });
            }
        }
    }

    private async Task SetPriceAsync()
    {
        if (Current is not { } cur || MenuQuick.ParsePrice(_price.Text) is not { } price) return;
        Report(await _menu.SetPriceAsync(cur.Category.Id, cur.Dish.Id, price));
        await LoadAsync();
    }

    private async Task ToggleStopAsync()
    {
        if (Current is not { } cur) return;
        // The stop flips: a dish with any stop state at this venue is restored, any other is
        // stopped.
        var stopped = MenuQuick.StopStateOf(cur.Dish, LocationId) is not null;
        Report(await _menu.Set86Async(cur.Category.Id, cur.Dish.Id, !stopped, null));
        await LoadAsync();
    }

    private async Task SetPortionsAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc) return;
        // An entry that isn't a whole number passes null as the count.
        int? count = int.TryParse(_count.Text, out var n) ? n : null;
        await _portions.SetAsync(loc, cur.Dish.Id, count);
        // The status shows the controller's write entry for this dish when one exists, else
        // "Portions saved".
        _status.Text = _portions.EntryOf(loc).Writes?.GetValueOrDefault(cur.Dish.Id)?.ToString() ?? "Portions saved";
        Show(_categories);
    }

    private async Task ToggleWebAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc) return;
        var web = _channels.EntryOf(loc).Data.WebMenu;
        // A dish counts as hidden when the web menu has an entry under its key, and the state
        // written is the opposite.
        var hidden = web?[ChannelController.Key(SalesChannel.Web, cur.Dish.Id, null)] is not null;
        await _channels.SetAsync(loc, SalesChannel.Web, cur.Dish.Id, null, new ChannelState(Hidden: !hidden));
        var text = ChannelText.ForLocale(_voice.Locale);
        // The write entry under the same key tells whether the save failed. The success text
        // describes the new state: "Shown" when the dish was hidden before.
        _status.Text = _channels.EntryOf(loc).WritesMap.GetValueOrDefault(ChannelController.Key(SalesChannel.Web, cur.Dish.Id, null))?.Failure is { } failure
            ? ChannelText.Fill(text.NotSaved, ("channel", text.ChannelName(SalesChannel.Web))) + ": " + text.Failure(failure)
            : hidden ? "Shown on the web menu" : "Hidden from the web menu";
    }

    private async Task UploadPhotoAsync()
    {
        if (Current is not { } cur || await PickImageAsync() is not { } image) return;
        Report(await MenuDishJobs.UploadPhotoAsync(_images, _menu, cur.Category.Id, cur.Dish, image.Bytes, image.Ext));
        await LoadAsync();
    }

    private async Task UploadCategoryPhotoAsync()
    {
        // For the Uncategorized category nothing is picked or uploaded.
        if (CurrentCategory is not { } cat || cat.Id == MenuRepository.Uncategorized || await PickImageAsync() is not { } image) return;
        Report(await MenuDishJobs.UploadCategoryPhotoAsync(_images, _menu, cat.Id, image.Bytes, image.Ext));
        await LoadAsync();
    }

    /// <summary>An image picked from disk, its bytes and extension; null when none was picked.</summary>
    private static async Task<(byte[] Bytes, string Ext)?> PickImageAsync()
    {
        var pick = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.webp" };
        // The extension keeps its leading dot and its case, e.g. ".JPG".
        return pick.ShowDialog() == true ? (await File.ReadAllBytesAsync(pick.FileName), Path.GetExtension(pick.FileName)) : null;
    }

    /// <summary>The selected dish's stored record, price and stock fields in the dish's boxes; a read that ends after
    /// another dish was selected is dropped.</summary>
    private async Task ShowDishAsync()
    {
        if (Current is not { } cur) return;
        var dish = await _menu.LoadDishAsync(cur.Dish.Id, cur.Dish);
        // Each await is followed by a check that the same dish is still selected, so a slow read
        // can't fill another dish's boxes.
        if (Current?.Dish.Id != cur.Dish.Id) return;
        (_dishName.Text, _description.Text, _price.Text) = (dish.Name, dish.Description, dish.Price is { } p ? MenuQuick.FormatNumber(p) : "");
        var stock = await _menu.LoadDishProductAttrsAsync(cur.Dish.Id);
        if (Current?.Dish.Id != cur.Dish.Id) return;
        // The record read, null included, is cached against this dish id for Save stock.
        _stock = (cur.Dish.Id, stock);
        if (stock is null) _status.Text = "Stock: none read for this dish (not tracked yet, or the read failed)";
        // When no stock was read, a default record's values fill the boxes.
        stock ??= new DishProductAttrs();
        (_unit.Text, _barcode.Text, _minQty.Text, _par.Text, _shelfLife.Text) = (stock.Unit, stock.Barcode ?? "",
            $"{stock.MinQty}", $"{stock.ParLevel}", $"{stock.ShelfLifeDays}");
    }

    /// <summary>
    /// The comma becomes a dot and the invariant culture parses, so "2,5" and "2.5" both give 2.5.
    /// Anything else gives null.
    /// </summary>
    private static double? Number(TextBox box) =>
        double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>The enhance dialog's steps over the dish's <see cref="PhotoEnhanceSession"/>: the photo opened as the
    /// service knows it (a job still running is followed), else the draft's quote, its price confirmed, then the job
    /// started and followed; its result applied, cancelled or reverted by the buttons beside.</summary>
    private async Task EnhanceAsync()
    {
        if (Current is not { } cur) return;
        var photo = PhotoEnhanceWire.Photo(PhotoEnhanceContract.Subject.CatalogItem, cur.Dish.Id);
        // A new session opens only when this dish photo's key differs from the current session's,
        // and the old session is closed first.
        if (_session is null || PhotoEnhanceKey.Of(_session.Photo) != PhotoEnhanceKey.Of(photo))
        {
            _session?.Close();
            var session = _session = new PhotoEnhanceSession(_enhance, photo, _voice.Locale, "food", quoteDebounce: TimeSpan.Zero,
                onApplied: r => Dispatcher.BeginInvoke(() => _status.Text = $"Photo {r.VersionId} in the card (revision {r.PhotoRevision})"));
            // Session events are posted to the UI thread before they touch the status line.
            session.Changed += ui => Dispatcher.BeginInvoke(() => _status.Text = EnhanceText(ui));
            await session.OpenAsync();
        }
        // A job already running, or a photo whose capabilities aren't known yet, gets no new quote
        // or start.
        if (_session.Ui.Running || _session.Ui.Caps is null) return;
        await _session.RequoteAsync(true);
        if (_session.Ui.Quote is not { } quote) return;
        // The job starts only after the charged price is confirmed in the box.
        if (MessageBox.Show($"Enhance the photo of {cur.Dish.Name} for {PriceText(quote.Price.Charged)}?", "Photo enhance",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        await _session.RunAsync();
    }

    /// <summary>
    /// The first case that applies is shown: an apply problem before a general problem, then
    /// offline, then the job's stage with any applied version, then the quote, then the view's
    /// state at the current time.
    /// </summary>
    private string EnhanceText(PhotoEnhanceUi ui) =>
        (ui.ApplyProblem ?? ui.Problem) is { } p ? $"Photo enhance: {PhotoEnhanceWindow.ProblemView(p).State} ({p.Code})"
        : ui.Offline ? "Photo enhance: offline, still waiting"
        : ui.Job is { } job ? $"Photo enhance: {PhotoEnhanceJobFacts.Stage(job.State)}" + (ui.AppliedVersionId is { } v ? $", {v} applied" : "")
        : ui.Quote is { } q ? $"Photo enhance: {PriceText(q.Price.Charged)}"
        : $"Photo enhance: {ui.View(_env.NowMs()).State}";

    /// <summary>When the tab opens: starts left from before are resent; a job still running is followed when its dish's
    /// photo is opened again.</summary>
    private async Task ResumeEnhanceAsync()
    {
        try
        {
            // Only a positive count of resumed jobs is shown.
            if ((await _enhance.ResumeAllAsync(_closing.Token)).Count is > 0 and var n) _status.Text = $"Photo enhance: {n} still running";
        }
        catch (Exception e) { _status.Text = e.Message; }
    }

    /// <summary>
    /// A display amount is minor units over 10 to the exponent, e.g. 1250 with exponent 2 shows
    /// "12.5 EUR". No money means free. Otherwise USD micros are divided by a million, e.g. 1500000
    /// gives "1.50 USD".
    /// </summary>
    private static string PriceText(PhotoEnhanceMoney? money) =>
        money?.Display is { } d ? $"{d.AmountMinor / Math.Pow(10, d.Exponent):0.##} {d.Currency}"
        : money is null ? "free" : $"{money.UsdMicros / 1_000_000.0:0.00} USD";

    /// <summary>The selected dish's options and their stops, from its stored canon; a read that ends after another dish
    /// was selected is dropped.</summary>
    private async Task LoadOptionsAsync()
    {
        // The options are cleared first, so a failed or dropped read leaves none of the previous
        // dish's options.
        _options.ItemsSource = null;
        if (Current is not { } cur) return;
        var canon = await _host.LoadCanonAsync(cur.Dish.Id);
        if (Current?.Dish.Id != cur.Dish.Id) return;
        _stops = OptionStops.Parse(canon);
        _options.ItemsSource = OptionStops.EntriesOf(canon, _voice.Locale);
    }

    /// <summary>The selected dish in or out of the venue's menu; queued while the canon can't be read.</summary>
    private async Task ToggleVenueAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc) return;
        // member is the state asked for: true when the dish isn't in the venue now. The queued
        // entry records it along with the state it had before.
        var member = MenuMembership.State(cur.Dish.LocationPrices, loc) == Membership.NotMember;
        // Only an offline write failure is queued below; any other exception goes to the button's
        // handler.
        try
        {
            // The callback asks before the last venue is taken out, and the job's returned text
            // becomes the status.
            _status.Text = await MenuDishJobs.ToggleVenueAsync(_host, cur.Dish.Id, cur.Category.Id, cur.Dish.LocationPrices, loc,
                () => MessageBox.Show($"This is the last venue {cur.Dish.Name} is sold at: taken out, it is sold at every venue. Take it out?",
                    "Venue", MessageBoxButton.OKCancel) == MessageBoxResult.OK);
        }
        catch (MembershipWriteException e) when (e.Offline)
        {
            // The entry is added to the queue loaded from its file and saved at once. The owner is
            // empty when none is known.
            _memberships.Save(MembershipOutbox.Enqueue(_memberships.Load(), new QueuedMembership
            {
                ItemId = cur.Dish.Id, Owner = await _env.OwnerIdAsync() ?? "", Name = cur.Dish.Name, CategoryId = cur.Category.Id,
                LocationId = loc, Member = member, WasMember = !member, QueuedAtMs = _env.NowMs(),
            }));
            _status.Text = "Offline: the venue change is queued";
        }
        // The list reloads whether the change was written or queued, and that load tries the queue
        // again.
        await LoadAsync();
    }

    /// <summary>The picked option stopped at the venue until cancelled, or its stop lifted; queued while offline.</summary>
    private async Task ToggleOptionAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc || _options.SelectedItem is not OptionRef option) return;
        // When no stop is in effect at this venue now, the option is stopped here until cancelled;
        // when one is, it is restored.
        var edit = OptionStops.StateOf(_stops, option.Key, loc, _env.Clock.GetUtcNow()) is null
            ? OptionStops.StopEdit(_stops, option.Key, loc, StopScope.Here, MenuQuick.UntilFor(StopTerm.UntilCancel, null))
            : OptionStops.RestoreEdit(_stops, option.Key, loc);
        try
        {
            _stops = await OptionStopWriter.WriteAsync(_host, cur.Dish.Id, cur.Category.Id, edit);
            _status.Text = $"{option.Label}: saved";
        }
        catch (OptionStopWriteException e) when (e.Offline)
        {
            // The queued entry also stores the inverse of the edit, computed against the stops
            // before the edit is applied.
            _optionStops.Save(OptionStopOutbox.Enqueue(_optionStops.Load(), OptionStopOutbox.Of(cur.Dish.Id, await _env.OwnerIdAsync() ?? "",
                cur.Dish.Name, option.Label, cur.Category.Id, edit, OptionStops.Inverse(_stops, edit), _env.NowMs())));
            // The edit is applied locally so that the next toggle flips from the queued state.
            _stops = OptionStops.Apply(_stops, edit);
            _status.Text = $"Offline: {option.Label} is queued";
        }
    }

    /// <summary>The owner's queued venue and option changes, each sent when the canon still owes it and dropped when
    /// it is already there, stale or disputed; the first still offline stops the round.</summary>
    private async Task SendQueuedAsync()
    {
        // Only the current owner's entries are sent; the others stay in the file untouched.
        var owner = await _env.OwnerIdAsync() ?? "";
        var now = _env.NowMs();
        await SendQueuedAsync(_memberships, q => q.Owner == owner, async q =>
        {
            var canon = await _host.LoadDishAsync(q.ItemId);
            // An unknown canon returns false, which ends the membership round and keeps this entry
            // and later ones queued.
            if (canon.CanonUnknown) return false;
            // Whatever the verdict, the entry returns true and leaves the queue; only a Send
            // verdict writes.
            if (MembershipOutbox.VerdictOf(q, canon.LocationPrices, now) == MenuOutbox.Verdict.Send)
                await MembershipWriter.WriteAsync(_host, q.ItemId, q.CategoryId, q.LocationId, q.Member, q.RestorePrice);
            return true;
        });
        await SendQueuedAsync(_optionStops, q => q.Owner == owner, async q =>
        {
            // A canon that can't be read returns true, so that option entry leaves the queue.
            if (await _host.LoadCanonAsync(q.ItemId) is not { } canon) return true;
            if (OptionStopOutbox.VerdictOf(q, OptionStops.Parse(canon), now) == MenuOutbox.Verdict.Send)
                await OptionStopWriter.WriteAsync(_host, q.ItemId, q.CategoryId!, OptionStopOutbox.ToEdit(q));
            return true;
        });
    }

    private async Task SendQueuedAsync<T>(OfflineQueueStore<T> store, Func<T, bool> mine, Func<T, Task<bool>> send)
    {
        // All entries are loaded, and the list is saved back once at the end after removals, so
        // other owners' entries survive.
        var left = store.Load().ToList();
        foreach (var q in left.Where(mine).ToList())
        {
            // An offline failure ends the round and keeps the entry, like a false from send.
            try
            {
                // false ends the round, keeping this entry and all later ones.
                if (!await send(q)) break;
                left.Remove(q);
            }
            catch (Exception e) when (e is MembershipWriteException { Offline: true } or OptionStopWriteException { Offline: true }
                || MenuOutbox.IsOfflineError(e)) { break; }
            catch (IOException e)
            {
                // An IOException counts as a refusal, so the entry is removed and reported while
                // the round goes on.
                left.Remove(q);
                _status.Text = "A queued menu change was refused: " + e.Message;
            }
        }
        store.Save(left);
    }

    private async Task BulkPriceAsync()
    {
        if (CurrentCategory is not { } cat || LocationId is not { } loc || MenuBulk.ParsePercent(_percent.Text) is not { } percent) return;
        var dishes = cat.Items;
        // The rounding is derived only from the dishes that have a base price.
        var rounding = MenuBulk.DefaultRounding(dishes.Select(d => d.Price).OfType<double>().ToList());
        var plan = MenuBulk.PricePlan(dishes, loc, percent, rounding);
        var refused = new List<string>();
        // Each line is written on its own and refusals are collected, so one refused dish doesn't
        // stop the rest.
        foreach (var line in plan.Lines)
            if (await _menu.SetPriceAsync(cat.Id, line.Dish.Id, line.New) is { Success: false } r) refused.Add($"{line.Dish.Name}: {r.Error ?? r.DeliveryStatus}");
        // For example, 10 lines with 2 refused reports 8 changed, followed by the plan's skipped
        // counts.
        _status.Text = $"{MenuBulk.SignedPercent(percent)}%: {plan.Lines.Count - refused.Count} prices changed, {plan.SkippedNoPrice} without price, {plan.SkippedSame} unchanged"
            + (refused.Count > 0 ? "; not changed: " + string.Join("; ", refused) : "");
        await LoadAsync();
    }

    /// <summary>The back office closes: the photo jobs followed stop being watched (they resume when it opens again).</summary>
    public void Dispose()
    {
        // Cancelling stops following the resumed jobs, and the open session is closed as well.
        _closing.Cancel();
        _session?.Close();
    }

    /// <summary>
    /// A failure shows its error, else its delivery status.
    /// </summary>
    private void Report(Garvora.Core.Models.SignalResult result) =>
        _status.Text = result.Success ? "Saved" : "Not saved: " + (result.Error ?? result.DeliveryStatus);
}
