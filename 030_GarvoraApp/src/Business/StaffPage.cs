/*
 * Builds the staff screen from two controllers and redraws from their state whenever either raises
 * Changed. The top bar renders the signed-in user's clock from shift.Ui, and its buttons only send
 * requests; the label updates once the controller reports back. Below it are the filter, search
 * and month bar, the add form, and the actions on the selected employee, whose results all go
 * through Report into a single status line. A body control then shows an error, a loading box, an
 * empty state or the list. Both controllers reload on every Loaded, while filter and search
 * changes only redraw locally.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Staff;
using Garvora.Orders.Shift;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.App.Business;

/// <summary>The staff route (<see cref="StaffController"/>): the employees, filtered and searched with those on
/// shift first, the month's plan and fact per employee, adding one (checked before it is sent), and inviting,
/// blocking, unblocking or deleting the one selected; over them the signed-in user's own rota of today and clock
/// (<see cref="ShiftController"/>): clock in and out, a break, and clocking out over open checks when asked.</summary>
internal sealed class StaffPage : DockPanel
{
    public StaffPage(StaffController staff, ShiftController shift)
    {
        Margin = new Thickness(16);
        var clock = RoutePage.Label();
        // None of the five buttons touches the label directly. The label shows a new state only
        // after the controller raises Changed and RenderClock runs.
        RoutePage.Bar(this, clock,
            RoutePage.Act("Clock in", () => shift.RequestClockAsync(ClockAction.In)),
            RoutePage.Act("Break", () => shift.RequestClockAsync(ClockAction.BreakStart)),
            RoutePage.Act("End break", () => shift.RequestClockAsync(ClockAction.BreakEnd)),
            RoutePage.Act("Clock out", () => shift.RequestClockAsync(ClockAction.Out)),
            RoutePage.Act("Clock out anyway", shift.ConfirmClockOutAsync));
        // RenderClock builds one line: the status, then today's planned ranges joined by commas,
        // then the refusal's exception type name if there is an error, then the recorded action if
        // there is one. With no status, a failed load outranks a finished load, and "…" shows
        // while neither is set.
        void RenderClock()
        {
            var ui = shift.Ui;
            var state = ui.Status switch
            {
                ShiftStatus.OnBreak b => "On break since " + ShiftLogic.ClockTime(b.BreakSince, ui.Zone),
                ShiftStatus.OnShift s => "On shift since " + ShiftLogic.ClockTime(s.Since, ui.Zone) + (s.Forgotten ? " (left open?)" : ""),
                _ => ui.LoadFailed ? "Shift not loaded" : ui.Loaded ? "Not clocked in" : "…",
            };
            var planned = ui.PlannedToday.Count > 0
                ? "today " + string.Join(", ", ui.PlannedToday.Select(p => p.PlannedStart + "–" + p.PlannedEnd)) : "no shift planned today";
            clock.Text = $"{state} · {planned}" + (ui.Error is { } e ? " · refused: " + e.GetType().Name : "")
                + (ui.Done is { } d ? $" · {d} recorded" : "");
        }
        // RenderClock is never called directly here, so the clock label stays empty until the
        // controller raises its first Changed.
        shift.Changed += () => this.OnUi(RenderClock);
        // WPF can raise Loaded more than once, for example when the page is put back into the
        // tree, so this refresh runs each time the page is shown.
        Loaded += async (_, _) => await shift.OnStaffChangedAsync();
        var filter = new ComboBox { ItemsSource = Enum.GetValues<StaffFilter>(), SelectedIndex = 0, Margin = new Thickness(0, 0, 8, 0) };
        var search = RoutePage.Field();
        var month = RoutePage.Label();
        var status = RoutePage.Label();
        var list = new ListBox();
        // This returns null when nothing is selected or the item's Tag is not an employee. The
        // Invite, Block and Delete buttons then return a completed task and do nothing.
        StaffEmployee? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as StaffEmployee;
        // Report awaits a controller call and writes its outcome to the status line. The arms are
        // tried in order: an error first, then an invite (manual invites show the login and
        // temporary password, others the address it was sent to), then an update whose
        // UnreturnedProperty list is non-empty, and finally plain "Done".
        async Task Report<T>(Task<StaffResult<T>> call)
        {
            var result = await call;
            status.Text = result switch
            {
                StaffResult<T>.Err err => $"Failed: {StaffErrors.Kind(err.Code)} ({err.Code})",
                StaffResult<T>.Ok { Value: StaffInvite i } => i.IsManual ? $"Login {i.Login}, password {i.TempPassword}" : $"Invite sent to {i.SentTo}",
                StaffResult<T>.Ok { Value: StaffUpdate { UnreturnedProperty.Count: > 0 } u } => "Done; still holds: " + string.Join(", ", u.UnreturnedProperty),
                _ => "Done",
            };
        }
        // The arrows move the shown month back or forward by one. Refresh passes force: true,
        // while the Loaded refresh does not.
        RoutePage.Bar(this, filter, search,
            RoutePage.Act("‹", () => staff.ShiftMonthAsync(-1)), month, RoutePage.Act("›", () => staff.ShiftMonthAsync(1)),
            RoutePage.Act("Refresh", () => staff.RefreshAsync(force: true)));

        var name = RoutePage.Field(120);
        var email = RoutePage.Field();
        var role = new ComboBox { ItemsSource = StaffRoles.All, SelectedItem = StaffRoles.Waiter, Margin = new Thickness(0, 0, 8, 0) };
        var password = new PasswordBox { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        var login = new CheckBox { Content = "Login", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        RoutePage.Bar(this, RoutePage.Label("Name"), name, RoutePage.Label("Email"), email, role, login, RoutePage.Label("Password"), password,
            RoutePage.Act("Add", async () =>
            {
                var hasLogin = login.IsChecked == true;
                // The invite is checked locally first. A non-null problem is shown in the status
                // line and nothing is sent to the controller.
                if (StaffController.ValidateInvite(hasLogin, email.Text.Trim(), password.Password, false) is { } problem)
                    status.Text = problem.ToString();
                else await Report(staff.CreateAsync(name.Text.Trim(), email.Text, (string)role.SelectedItem, password.Password, hasLogin));
            }));
        RoutePage.Bar(this,
            RoutePage.Act("Invite", () => Selected() is { } e ? Report(staff.InviteAsync(e.Sub)) : Task.CompletedTask),
            RoutePage.Act("Block / unblock", () => Selected() is { } e ? Report(staff.SetActiveAsync(e.Sub, !e.IsActive)) : Task.CompletedTask),
            RoutePage.Act("Delete", () => Selected() is { } e ? Report(staff.DeleteAsync(e.Sub)) : Task.CompletedTask),
            status);
        var body = new ContentControl();
        Children.Add(body);

        void Render()
        {
            month.Text = staff.Month;
            var now = staff.Now;
            var onShift = staff.OnShift(now);
            var plan = staff.PlanFact(now);
            // Today's date is the current instant converted into staff.Zone, not the PC's zone.
            // For example, 23:30 UTC in a UTC+3 zone gives the next day's date. It is compared as
            // a yyyy-MM-dd string with each shift's Date.
            var today = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), staff.Zone).ToString("yyyy-MM-dd");
            var query = search.Text;
            // The role label comes from staff.Roles by RoleId, with a null id looked up as an
            // empty string. It uses the name in the current language, else the first name stored,
            // else the employee's own Role text when the role or its names are missing.
            var shown = staff.Shown((StaffFilter)filter.SelectedItem, query, onShift, e => staff.Roles.TryGetValue(e.RoleId ?? "", out var r)
                && (r.Name.TryGetValue(GarvoraLanguage.Current, out var local) ? local : r.Name.Values.FirstOrDefault()) is { } label ? label : e.Role);
            // A null list means nothing is loaded yet, so a stored error shows an ErrorBox and
            // otherwise a loading box. An empty list uses IsTrulyEmpty on the query and filter to
            // choose between "No staff yet" and "Nothing found".
            body.Content = shown is null ? (staff.Error is { } error ? new ErrorBox { Message = error } : new LoadingBox())
                : shown.Count == 0 ? new EmptyState { Title = StaffController.IsTrulyEmpty(query, (StaffFilter)filter.SelectedItem) ? "No staff yet" : "Nothing found" }
                : list;
            // Each item keeps its employee in Tag so Selected can read it back. A second line with
            // plan and fact appears only when PlanFact has the employee's Sub. A "today" line
            // appears only when a shift matches both the Sub and today's date.
            RoutePage.Fill(list, (shown ?? []).Select(e => new ListBoxItem
            {
                Tag = e,
                Content = $"{e.DisplayName} · {e.Email} · {e.Role}{(e.IsActive ? "" : " · blocked")}{(onShift.Contains(e.Sub) ? " · on shift" : "")}"
                    + (plan.TryGetValue(e.Sub, out var p)
                        ? $"\nplan {p.PlannedShifts} shifts / {p.PlannedMin} min · fact {p.WorkedShifts} / {p.ActualMin} min "
                          + StaffController.TimesheetFlags(p, "late", "missed", "open")
                        : "")
                    + (staff.Shifts.FirstOrDefault(s => s.EmployeeSub == e.Sub && s.Date == today) is { } shift
                        ? "\ntoday " + StaffController.TodayLine(shift, staff.Zone, now, state => state.ToString()) : ""),
            }), e => ((StaffEmployee)e).Sub);
        }
        // Filter and search changes redraw from data already loaded, while controller changes
        // arrive through Changed.
        staff.Changed += () => this.OnUi(Render);
        filter.SelectionChanged += (_, _) => Render();
        search.TextChanged += (_, _) => Render();
        Loaded += async (_, _) => await staff.RefreshAsync();
    }
}
