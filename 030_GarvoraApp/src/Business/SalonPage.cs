/*
 * Builds the salon page over SalonController. The first location picked starts the controller, and
 * later picks switch it. Unloading stops the controller and loading again restarts it for the same
 * location, so polling runs only while the page is shown. Every Changed event rebuilds the journal
 * as a heading per specialist followed by that specialist's visits. Selecting a visit fills a bar
 * with the status moves it allows, and call results, whether returned directly or raised later
 * through Settled, land in the status label.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Salon;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The salon (appointments) route (<see cref="SalonController"/>): the day's journal in one column per
/// specialist, a visit booked with its specialist and service, the status moves a visit allows, and the specialists
/// added or removed. The journal is polled while the page shows and stops with it.</summary>
internal sealed class SalonPage : DockPanel
{
    public SalonPage(BusinessEnv env, SalonController salon)
    {
        Margin = new Thickness(16);
        var zone = TimeZoneInfo.Local;
        // False until the first location is picked. It decides between starting and switching, and
        // whether Loaded restarts the controller.
        var started = false;
        var day = RoutePage.Label();
        var status = RoutePage.Label();
        RoutePage.Bar(this, RoutePage.LocationPicker(env, async l =>
            {
                if (started) await salon.SelectLocationAsync(l.Id, l.S3Prefix);
                else { started = true; await salon.StartAsync(l.Id, l.S3Prefix); }
            }),
            RoutePage.Act("‹", () => salon.SetDay(salon.Ui.Day.AddDays(-1))), day,
            RoutePage.Act("›", () => salon.SetDay(salon.Ui.Day.AddDays(1))), RoutePage.Act("Today", () => salon.SetDay(salon.Today())), status);
        var time = RoutePage.Field(60);
        var minutes = RoutePage.Field(50);
        var name = RoutePage.Field(120);
        var phone = RoutePage.Field(120);
        var specialist = new ComboBox { DisplayMemberPath = nameof(SalonSpecialist.Name), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        var service = new ComboBox { DisplayMemberPath = nameof(ServiceItem.Name), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        // A null result clears the status; otherwise the status shows Saved or the error.
        async Task Report(Task<Garvora.Core.Models.SignalResult?> call) =>
            status.Text = await call is { } r ? r.Success ? "Saved" : $"Failed: {r.Error}" : "";
        // Name and phone are trimmed, an unselected specialist or service is sent as an empty id,
        // and times are read in the local zone.
        RoutePage.Bar(this, RoutePage.Label("Time"), time, RoutePage.Label("Minutes"), minutes, RoutePage.Label("Name"), name,
            RoutePage.Label("Phone"), phone, specialist, service, RoutePage.Act("Book", () => Report(salon.BookAsync(SalonBoard.BookInput(
                salon.Ui.Day, time.Text, minutes.Text, name.Text.Trim(), phone.Text.Trim(), "",
                (specialist.SelectedItem as SalonSpecialist)?.Id ?? "", (service.SelectedItem as ServiceItem)?.Id ?? "", zone)))));
        var newSpecialist = RoutePage.Field(120);
        RoutePage.Bar(this, RoutePage.Label("Specialist"), newSpecialist, RoutePage.Act("Add", () => Report(salon.AddSpecialistAsync(newSpecialist.Text.Trim()))),
            RoutePage.Act("Remove selected", () => specialist.SelectedItem is SalonSpecialist s ? Report(salon.RemoveSpecialistAsync(s.Id)) : Task.CompletedTask));
        var actions = RoutePage.Row();
        DockPanel.SetDock(actions, Dock.Top);
        Children.Add(actions);
        var list = new ListBox();
        list.SelectionChanged += (_, _) =>
        {
            actions.Children.Clear();
            // Visits the controller will not open get no buttons, so the bar stays empty after
            // Clear.
            if ((list.SelectedItem as ListBoxItem)?.Tag is not Reservation r || !salon.Ui.CanOpen(r)) return;
            // Only the moves that the current state allows for this visit become buttons.
            foreach (var next in SalonBoard.CardActions(r, s => salon.Ui.AllowsStatus(r, s)))
                actions.Children.Add(RoutePage.Act(next, () => Report(salon.SetStatusAsync(r.Id, next))));
        };
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            var ui = salon.Ui;
            day.Text = ui.Day.ToString("ddd dd.MM.yyyy");
            // An error overwrites the status, but when there is no error the last message stays.
            if (ui.Error is { } error) status.Text = error;
            // Inactive specialists are kept out of the booking picker.
            specialist.ItemsSource = ui.Specialists.Where(s => s.IsActive).ToList();
            service.ItemsSource = ui.Services;
            var items = new List<ListBoxItem>();
            foreach (var column in SalonBoard.Columns(ui, zone))
            {
                // Headings are disabled items without a Tag, so they cannot be selected or acted
                // on.
                items.Add(new ListBoxItem { IsEnabled = false, FontWeight = FontWeights.SemiBold, Content = column.Specialist?.Name ?? "No specialist" });
                items.AddRange(column.Reservations.Select(r => new ListBoxItem
                {
                    Tag = r, IsEnabled = !ui.BusyIds.Contains(r.Id),
                    Content = $"   {SalonBoard.LocalTime(r.Start, zone)} · {r.DurationMinutes} min · {r.Name} {r.Phone} · {r.Status}"
                        + (ui.Services.FirstOrDefault(s => s.Id == r.ServiceItemId) is { } sv ? " · " + sv.Name : ""),
                }));
            }
            // The loading box shows only while loading with no visits yet, so later reloads keep
            // the list on screen.
            body.Content = ui.Loading && ui.Reservations.Count == 0 ? new LoadingBox() : list;
            RoutePage.Fill(list, items, r => ((Reservation)r).Id);
        }
        salon.Changed += _ => this.OnUi(Render);
        salon.Settled += r => this.OnUi(() => status.Text = r.Success ? "Saved" : $"Failed: {r.Error}");
        // The controller restarts only after an earlier start, reusing the stored location and
        // domain.
        Loaded += async (_, _) => { if (started) await salon.StartAsync(salon.Ui.LocationId, salon.Ui.Domain); };
        Unloaded += async (_, _) => await salon.StopAsync();
    }
}
