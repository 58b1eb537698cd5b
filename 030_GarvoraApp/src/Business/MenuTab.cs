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
/// photo (<see cref="ImageRepository"/>) and the photo's AI enhance (<see cref="PhotoEnhanceLayer"/>).
/// </summary>
internal sealed class MenuTab : DockPanel
{
    private readonly MenuRepository _menu;
    private readonly RepositoryVoiceHost _voice;
    private readonly ImageRepository _images;
    private readonly PortionsController _portions;
    private readonly ChannelController _channels;
    private readonly PhotoEnhanceJobs _enhance;
    private readonly ListBox _dishes = new();
    private readonly TextBox _price = new() { Width = 90 };
    private readonly TextBox _percent = new() { Width = 60 };
    private readonly TextBox _count = new() { Width = 60 };
    private readonly TextBox _name = new() { Width = 120 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private IReadOnlyList<CategorySummary> _categories = [];

    public MenuTab(BusinessEnv env, RepositoryVoiceHost voice, string enhanceStore, HttpClient http)
    {
        _menu = new MenuRepository(env);
        _voice = voice;
        _images = new ImageRepository(env);
        _portions = new PortionsController(new SessionPortionsStore(env));
        _channels = new ChannelController(new ChannelsRepository(env, new LocationsRepository(env)));
        Directory.CreateDirectory(enhanceStore);
        _enhance = PhotoEnhanceLayer.Create(env, Path.Combine(enhanceStore, "jobs.json"), http);
        var actions = new WrapPanel { Margin = new Thickness(4) };
        actions.Children.Add(Action("Refresh", LoadAsync));
        actions.Children.Add(_price);
        actions.Children.Add(Action("Set price", SetPriceAsync));
        actions.Children.Add(Action("Stop / restore", ToggleStopAsync));
        actions.Children.Add(_count);
        actions.Children.Add(Action("Set portions", SetPortionsAsync));
        actions.Children.Add(Action("Hide / show on web", ToggleWebAsync));
        actions.Children.Add(Action("Photo…", UploadPhotoAsync));
        actions.Children.Add(Action("Enhance photo", EnhanceAsync));
        actions.Children.Add(Action("Delete dish", async () =>
        {
            if (Current is { } cur) Report(await _menu.DeleteDishAsync(cur.Category.Id, cur.Dish.Id));
            await LoadAsync();
        }));
        actions.Children.Add(_name);
        actions.Children.Add(Action("Add category", async () =>
        {
            if (string.IsNullOrWhiteSpace(_name.Text)) return;
            Report(await _menu.CreateCategoryAsync(Guid.NewGuid().ToString("N")[..12], _name.Text.Trim(), null, _categories.Count));
            await LoadAsync();
        }));
        actions.Children.Add(Action("Rename category", async () =>
        {
            if (Current is not { } cur || string.IsNullOrWhiteSpace(_name.Text)) return;
            Report(await _menu.RenameCategoryAsync(cur.Category.Id, _name.Text.Trim(), cur.Category.NameTranslations));
            await LoadAsync();
        }));
        actions.Children.Add(Action("Delete category", async () =>
        {
            if (Current is { } cur) Report(await _menu.DeleteCategoryAsync(cur.Category.Id));
            await LoadAsync();
        }));
        actions.Children.Add(_percent);
        actions.Children.Add(Action("Category price %", BulkPriceAsync));
        SetDock(actions, Dock.Top);
        SetDock(_status, Dock.Bottom);
        Children.Add(actions);
        Children.Add(_status);
        Children.Add(_dishes);
        Loaded += async (_, _) => await LoadAsync();
    }

    private string? LocationId => _voice.Selected?.Id;

    private (CategorySummary Category, DishSummary Dish)? Current =>
        _dishes.SelectedItem is ListBoxItem { Tag: (CategorySummary c, DishSummary d) } ? (c, d) : null;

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
        await _menu.LoadCategoriesAsync(s => Dispatcher.Invoke(() => Show(s.Value)));
        if (LocationId is { } loc)
        {
            await _portions.RefreshAsync(loc);
            await _channels.RefreshAsync(loc, platforms: false);
            Show(_categories);
        }
    }

    private void Show(IReadOnlyList<CategorySummary> categories)
    {
        _categories = categories;
        _dishes.Items.Clear();
        var counters = LocationId is { } loc ? _portions.EntryOf(loc).Counters : null;
        foreach (var c in categories)
        {
            _dishes.Items.Add(new ListBoxItem { Content = c.Name, IsEnabled = false, FontWeight = FontWeights.Bold });
            foreach (var d in c.Items)
            {
                var price = MenuQuick.EffectivePrice(d, LocationId) is { } p ? MenuQuick.FormatNumber(p) : "—";
                var stop = MenuQuick.StopStateOf(d, LocationId) is not null ? "  [stopped]" : "";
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
        var stopped = MenuQuick.StopStateOf(cur.Dish, LocationId) is not null;
        Report(await _menu.Set86Async(cur.Category.Id, cur.Dish.Id, !stopped, null));
        await LoadAsync();
    }

    private async Task SetPortionsAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc) return;
        int? count = int.TryParse(_count.Text, out var n) ? n : null;
        await _portions.SetAsync(loc, cur.Dish.Id, count);
        _status.Text = _portions.EntryOf(loc).Writes?.GetValueOrDefault(cur.Dish.Id)?.ToString() ?? "Portions saved";
        Show(_categories);
    }

    private async Task ToggleWebAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc) return;
        var web = _channels.EntryOf(loc).Data.WebMenu;
        var hidden = web?[ChannelController.Key(SalesChannel.Web, cur.Dish.Id, null)] is not null;
        await _channels.SetAsync(loc, SalesChannel.Web, cur.Dish.Id, null, new ChannelState(Hidden: !hidden));
        _status.Text = hidden ? "Shown on the web menu" : "Hidden from the web menu";
    }

    private async Task UploadPhotoAsync()
    {
        if (Current is not { } cur) return;
        var pick = new OpenFileDialog { Filter = "Images|*.jpg;*.jpeg;*.png;*.webp" };
        if (pick.ShowDialog() != true) return;
        var (rel, version) = await _images.UploadDishOriginalAsync(cur.Dish.Id, await File.ReadAllBytesAsync(pick.FileName),
            Path.GetExtension(pick.FileName));
        _status.Text = $"Photo uploaded: {rel} (v{version})";
    }

    /// <summary>The enhance dialog's steps: the photo's capabilities, the default draft's quote, the job, and its
    /// latest result applied to the dish; the window's state as <see cref="PhotoEnhanceWindow"/> decides it.</summary>
    private async Task EnhanceAsync()
    {
        if (Current is not { } cur) return;
        var photo = PhotoEnhanceWire.Photo(PhotoEnhanceContract.Subject.CatalogItem, cur.Dish.Id);
        var caps = await _enhance.CapabilitiesAsync(photo, "food");
        var draft = PhotoEnhanceDrafts.ForCapabilities(caps, null);
        var job = await _enhance.StartAsync(photo, await _enhance.QuoteAsync(photo, draft, locale: _voice.Locale));
        var view = PhotoEnhanceWindow.View(new PhotoEnhanceWindowInput { Capabilities = caps, Draft = draft, Job = job });
        if (PhotoEnhanceJobFacts.LatestResult(job) is { } version)
        {
            await _enhance.ApplyAsync(photo, version.VersionId, caps.PhotoRevision);
            view = PhotoEnhanceWindow.View(new PhotoEnhanceWindowInput { Capabilities = caps, Draft = draft });
        }
        _status.Text = $"Photo enhance: {view.State} ({view.Primary})";
    }

    private async Task BulkPriceAsync()
    {
        if (Current is not { } cur || LocationId is not { } loc || MenuBulk.ParsePercent(_percent.Text) is not { } percent) return;
        var dishes = cur.Category.Items;
        var rounding = MenuBulk.DefaultRounding(dishes.Select(d => d.Price).OfType<double>().ToList());
        var plan = MenuBulk.PricePlan(dishes, loc, percent, rounding);
        foreach (var line in plan.Lines) await _menu.SetPriceAsync(cur.Category.Id, line.Dish.Id, line.New);
        _status.Text = $"{MenuBulk.SignedPercent(percent)}%: {plan.Lines.Count} prices changed, {plan.SkippedNoPrice} without price, {plan.SkippedSame} unchanged";
        await LoadAsync();
    }

    private void Report(Garvora.Core.Models.SignalResult result) =>
        _status.Text = result.Success ? "Saved" : "Not saved: " + result;
}
