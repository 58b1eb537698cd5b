/*
 * Shows a location's class sessions and their seats from a ClassEnrollmentsController and runs
 * seat actions. The bar picks the location, toggles the attention filter, refreshes and dismisses
 * notices. Each Changed re-renders from the controller's Ui snapshot. The list holds a disabled
 * heading per session followed by its seats. Selecting a seat rebuilds the action row from
 * ClassEnrollments.Actions for that seat.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Data;
using Garvora.Business.Enrollments;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The enrollments (classes) route (<see cref="ClassEnrollmentsController"/>): the location's class
/// sessions of the next seven days with their seats, narrowed to those that want attention when asked, and for the
/// seat selected the actions its state allows.</summary>
internal sealed class EnrollmentsPage : DockPanel
{
    public EnrollmentsPage(BusinessEnv env, ClassEnrollmentsController classes)
    {
        Margin = new Thickness(16);
        var attention = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        attention.Click += (_, _) => classes.SetOnlyAttention(attention.IsChecked == true);
        var notice = RoutePage.Label();
        RoutePage.Bar(this, RoutePage.LocationPicker(env, l => classes.SelectAsync(l.Id)), attention,
            RoutePage.Act("Refresh", () => classes.RefreshAsync()), notice, RoutePage.Act("OK", classes.DismissNotice));
        var actions = RoutePage.Row();
        DockPanel.SetDock(actions, Dock.Top);
        Children.Add(actions);
        var list = new ListBox();
        list.SelectionChanged += (_, _) =>
        {
            actions.Children.Clear();
            // Headings carry no tag, so selecting nothing or a heading leaves the action row
            // empty.
            if ((list.SelectedItem as ListBoxItem)?.Tag is not (ClassSession session, ClassSeat seat)) return;
            // Allowed actions are worked out at selection time from the seat, its session and
            // UtcNow.
            foreach (var a in ClassEnrollments.Actions(seat, session, DateTimeOffset.UtcNow))
                actions.Children.Add(RoutePage.Act(a.ToString(), () => classes.ActAsync(session, seat, a)));
        };
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            var ui = classes.Ui;
            attention.Content = $"Needs attention ({ui.AttentionCount})";
            notice.Text = ui.Notice is { } n ? $"{n} {ui.NoticeReason}" : "";
            // Failure wins over loading, and the spinner shows only when no sessions are held at
            // all, so a refresh keeps the current list on screen.
            body.Content = ui.Failed ? new ErrorBox { Message = "The classes could not be loaded." }
                : ui.Loading && ui.Sessions.Count == 0 ? new LoadingBox()
                : ui.Visible.Count == 0 ? new EmptyState { Title = "No classes in the next days" } : list;
            var items = new List<ListBoxItem>();
            foreach (var s in ui.Visible)
            {
                items.Add(new ListBoxItem
                {
                    IsEnabled = false, FontWeight = FontWeights.SemiBold,
                    Content = $"{s.Session.Start.ToLocalTime():ddd dd.MM HH:mm} · {s.Session.Name} · {s.Session.Reserved}/{s.Session.Capacity}"
                        + (s.Session.Cancelled ? " · cancelled" : "") + (s.SeatsFailed ? " · seats could not be read" : ""),
                });
                items.AddRange(ui.SeatsOf(s).Select(seat => new ListBoxItem
                {
                    Tag = (s.Session, seat), IsEnabled = !ui.Busy.Contains(seat.Id), IsSelected = seat.Id == ui.FocusSeat,
                    Content = $"   {seat.Name} {seat.Phone} · {seat.PartySize} · {seat.State}"
                        + (seat.State == SeatState.Wait ? $" #{seat.Wait}" : "") + (seat.HoldUntil.Length > 0 ? " until " + seat.HoldUntil : ""),
                }));
            }
            // Fill receives a key selector that reads the seat id from an item's (session, seat)
            // tag.
            RoutePage.Fill(list, items, t => (((ClassSession, ClassSeat))t).Item2.Id);
        }
        classes.Changed += _ => this.OnUi(Render);
    }
}
