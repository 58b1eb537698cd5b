/*
 * Builds the reservations page as a view over ReservationsController. The bars call into the
 * controller, and every Changed event redraws the day label, notice, table list and booking list
 * from its state. Selecting a booking fills a second bar with the status moves for that booking,
 * while table assignment and moving use their own controls.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Reservations;
using Garvora.Orders.Hall;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The reservations (tables) route (<see cref="ReservationsController"/>): the location's bookings of the
/// day picked, and for the one selected the moves its status allows, a table, or a new time.</summary>
internal sealed class ReservationsPage : DockPanel
{
    public ReservationsPage(BusinessEnv env, ReservationsController book)
    {
        Margin = new Thickness(16);
        var day = RoutePage.Label();
        var finished = new CheckBox { Content = "Show finished", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The checkbox only forwards its state, and the controller filters the day list.
        finished.Click += (_, _) => book.SetShowFinished(finished.IsChecked == true);
        var notice = RoutePage.Label();
        RoutePage.Bar(this, RoutePage.LocationPicker(env, l => book.SelectAsync(l.Id)),
            RoutePage.Act("‹", () => book.ShiftDay(-1)), day, RoutePage.Act("›", () => book.ShiftDay(1)), RoutePage.Act("Today", book.GoToday),
            finished, RoutePage.Act("Refresh", book.RefreshAsync), notice, RoutePage.Act("OK", book.DismissNotice));
        var list = new ListBox();
        // Each booking rides on its item's Tag, and a missing selection gives null.
        Reservation? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as Reservation;
        var actions = RoutePage.Row();
        var tables = new ComboBox { DisplayMemberPath = nameof(TableCode.Name), MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        var date = new DatePicker { Margin = new Thickness(0, 0, 8, 0) };
        var time = RoutePage.Field(60);
        var minutes = RoutePage.Field(50);
        // With no table chosen, null is passed to AssignTableAsync. Move needs a selection, a date
        // and a parsable time, and an empty or non-numeric minutes field keeps the booking's
        // current duration.
        RoutePage.Bar(this, actions, tables,
            RoutePage.Act("Set table", () => Selected() is { } r ? book.AssignTableAsync(r, tables.SelectedItem as TableCode) : Task.CompletedTask),
            date, time, minutes, RoutePage.Act("Move", () =>
                Selected() is { } r && date.SelectedDate is { } d && TimeOnly.TryParse(time.Text, out var t)
                    ? book.MoveAsync(r, DateOnly.FromDateTime(d), t, int.TryParse(minutes.Text, out var m) ? m : ReservationsBook.Duration(r))
                    : Task.CompletedTask));
        list.SelectionChanged += (_, _) =>
        {
            // The buttons are rebuilt on each selection change. Move and Table are left out
            // because the bar below handles them.
            actions.Children.Clear();
            if (Selected() is not { } r) return;
            foreach (var a in ReservationsBook.Actions(r.Status).Where(a => a is not (RsvAction.Move or RsvAction.Table)))
                actions.Children.Add(RoutePage.Act(a.ToString(), () => book.ActAsync(r, a)));
        };
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            var ui = book.Ui;
            day.Text = $"{ui.Day:ddd dd.MM.yyyy} · {book.PendingOnDay} pending";
            notice.Text = ui.Notice is { } n ? $"{n} {ui.NoticeReason}" : "";
            tables.ItemsSource = ui.Tables;
            // All being null means nothing is loaded yet, so the body shows an error box if
            // loading failed and a loading box otherwise.
            body.Content = ui.All is null ? (ui.LoadFailed ? new ErrorBox { Message = "The bookings could not be loaded." } : new LoadingBox())
                : book.DayList.Count == 0 ? new EmptyState { Title = "No bookings this day" } : list;
            // Items busy in the controller are disabled, and the focused booking is selected
            // again. A start that converts to epoch milliseconds is shown as HH:mm in the
            // controller's zone; otherwise the raw start text is shown.
            RoutePage.Fill(list, book.DayList.Select(r => new ListBoxItem
            {
                Tag = r, IsEnabled = !ui.Busy.Contains(r.Id), IsSelected = r.Id == ui.FocusId,
                Content = $"{(ReservationsBook.StartMs(r) is { } ms ? TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), book.Zone).ToString("HH:mm") : r.Start)}"
                    + $" · {ReservationsBook.Duration(r)} min · {r.PartySize} guests · {r.Name} {r.Phone} · {r.Status}{(ui.TableName(r) is { } t ? " · table " + t : "")}",
            }), r => ((Reservation)r).Id);
        }
        // OnUi marshals the redraw to the UI thread, and until the first Changed event the body
        // stays empty.
        book.Changed += _ => this.OnUi(Render);
    }
}
