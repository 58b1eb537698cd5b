/*
 * Builds the shift-task page over ShiftTasksController. Picking a location hands the picker's list
 * to the controller, starts the controller on the first pick, and then switches to the chosen
 * location. One bar creates a task or saves over the selected one, and another takes, toggles or
 * deletes the selected task and adds tags. Selecting a task copies its fields into the editor.
 * Each Changed event redraws the tag chips, status and task list, either as a flat list or in
 * status columns, and notices are reported as failures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Garvora.Business.Data;
using Garvora.Business.ShiftTasks;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.App.Business;

/// <summary>The shift-tasks route (<see cref="ShiftTasksController"/>): the selected location's task board (its
/// offline snapshot first) as a list or in status columns, filtered by tag and done state; a task added or edited
/// in the editor, taken, done or undone, and deleted; a tag added to the board's tags.</summary>
internal sealed class ShiftTasksPage : DockPanel
{
    public ShiftTasksPage(BusinessEnv env, ShiftTasksController tasks)
    {
        Margin = new Thickness(16);
        var hideDone = new CheckBox { Content = "Hide done", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The controller owns the flag, and Render syncs the checkbox back from it.
        hideDone.Click += (_, _) => tasks.ToggleHideDone();
        var tags = RoutePage.Row();
        var status = RoutePage.Label();
        RoutePage.Bar(this, RoutePage.LocationPicker(env, async l =>
        {
            tasks.SetLocations(RoutePage.Locations);
            // A null location id means the controller has not started yet, so it starts once
            // before the first switch.
            if (tasks.LocationId is null) await tasks.StartAsync();
            await tasks.SetLocationAsync(l.Id);
        }), hideDone, RoutePage.Act("List / columns", tasks.ToggleView), RoutePage.Act("Refresh", () => tasks.RefreshAsync()), status);
        RoutePage.Bar(this, tags);

        var title = RoutePage.Field(220);
        var note = RoutePage.Field(220);
        var due = new DatePicker { Margin = new Thickness(0, 0, 8, 0) };
        var tag = new ComboBox { DisplayMemberPath = nameof(ShiftTag.Name), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        var high = new CheckBox { Content = "High", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var list = new ListBox();
        ShiftTask? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as ShiftTask;
        // A null task saves a new one, with the flag set for creation. Only one tag can be chosen,
        // which gives a one-item tag list or none, and a cleared due date is saved as an empty
        // string.
        Task Save(ShiftTask? task) => tasks.SaveEditorAsync(task ?? new ShiftTask(), task is null, title.Text, note.Text,
            tag.SelectedItem is ShiftTag t ? [t.Id] : [], high.IsChecked == true ? ShiftTask.PriorityHigh : ShiftTask.PriorityNormal,
            due.SelectedDate is { } d ? ShiftTasksLogic.FormatDueDate(DateOnly.FromDateTime(d)) : "");
        RoutePage.Bar(this, RoutePage.Label("Task"), title, RoutePage.Label("Note"), note, due, tag, high,
            RoutePage.Act("Add", () => Save(null)), RoutePage.Act("Save selected", () => Selected() is { } t ? Save(t) : Task.CompletedTask));
        var newTag = RoutePage.Field(120);
        // Add tag saves the whole tag list, made of the existing tags plus a new tag named from
        // the trimmed field.
        RoutePage.Bar(this,
            RoutePage.Act("Take", () => Selected() is { } t ? tasks.UpdateAsync(t.Id, status: ShiftTask.StatusDoing) : Task.CompletedTask),
            RoutePage.Act("Done / undo", () => Selected() is { } t ? tasks.ToggleDoneAsync(t) : Task.CompletedTask),
            RoutePage.Act("Delete", () => Selected() is { } t ? tasks.DeleteAsync(t.Id) : Task.CompletedTask),
            RoutePage.Label("New tag"), newTag,
            RoutePage.Act("Add tag", () => tasks.SaveTagsAsync([.. tasks.Tags, ShiftTasksLogic.NewTag() with { Name = newTag.Text.Trim() }])));
        list.SelectionChanged += (_, _) =>
        {
            // Clearing the selection leaves the editor as it was. Otherwise the task's title,
            // note, priority, due date and first matching tag fill the editor.
            if (Selected() is not { } t) return;
            (title.Text, note.Text, high.IsChecked) = (t.Title, t.Note, t.IsHigh);
            due.SelectedDate = ShiftTasksLogic.ParseDueDate(t.DueDate)?.ToDateTime(TimeOnly.MinValue);
            tag.SelectedItem = tasks.Tags.FirstOrDefault(x => t.Tags.Contains(x.Id));
        };
        var body = new ContentControl();
        Children.Add(body);
        // Each notice replaces the status text with its failure and error.
        tasks.Notice += n => this.OnUi(() => status.Text = $"Failed: {n.Failure} {n.Error}");

        // Row text holds a done, doing or open marker, the title (translated when tr is on), ! for
        // high priority, the due date flagged when overdue, the tag names, and the note on a
        // second line.
        ListBoxItem Row(ShiftTask t, bool tr) => new()
        {
            Tag = t,
            Content = $"{(t.IsDone ? "✓" : t.IsDoing ? "…" : "○")} {ShiftTasksLogic.Title(t, tr)}{(t.IsHigh ? " !" : "")}"
                + (t.DueDate.Length > 0 ? " · due " + t.DueDate + (ShiftTasksLogic.IsOverdue(t.DueDate, t.IsDone, tasks.Today) ? " (overdue)" : "") : "")
                + (ShiftTasksLogic.TagsOf(t, tasks.Tags) is { Count: > 0 } on ? " · " + string.Join(", ", on.Select(x => ShiftTasksLogic.TagName(x, tr))) : "")
                + (t.Note.Length > 0 ? "\n" + (tr ? t.TranslatedNote ?? t.Note : t.Note) : ""),
        };
        void Render()
        {
            // tr says whether translations are shown for the board in the current language.
            var tr = ShiftTasksLogic.TranslationsOn(tasks.Board!, GarvoraLanguage.Current);
            hideDone.IsChecked = tasks.HideDone;
            // The snapshot time is shown only while a live load is still running.
            status.Text = tasks.SnapshotAt is { } at && tasks.Loading ? $"Saved board of {at.LocalDateTime:g}" : "";
            tag.ItemsSource = tasks.Tags;
            tags.Children.Clear();
            foreach (var t in tasks.Tags)
            {
                // A chip is checked when its tag is the active filter, and clicking it toggles
                // that filter.
                var chip = new ToggleButton { Content = ShiftTasksLogic.TagName(t, tr), IsChecked = tasks.TagFilter == t.Id, Margin = new Thickness(0, 0, 4, 0) };
                chip.Click += (_, _) => tasks.ToggleTagFilter(t.Id);
                tags.Children.Add(chip);
            }
            // With no board yet, the body shows an error if loading failed and a loading box
            // otherwise.
            body.Content = tasks.Board is null ? (tasks.LoadFailure is { } f ? new ErrorBox { Message = f.ToString() } : new LoadingBox())
                : tasks.Filtered.Count == 0 ? new EmptyState { Title = "No tasks" } : list;
            // In column view each status gets a disabled heading followed by its filtered tasks.
            RoutePage.Fill(list, tasks.View == ShiftTasksController.ViewKanban
                ? ShiftTasksLogic.Statuses.SelectMany(s => ShiftTasksLogic.Column(tasks.Filtered, s).Select(t => Row(t, tr))
                    .Prepend(new ListBoxItem { Content = s, IsEnabled = false, FontWeight = FontWeights.SemiBold }))
                : tasks.Filtered.Select(t => Row(t, tr)), t => ((ShiftTask)t).Id);
        }
        tasks.Changed += () => this.OnUi(Render);
    }
}
