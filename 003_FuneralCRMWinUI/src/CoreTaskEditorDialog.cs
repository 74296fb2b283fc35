/*
 * Builds a task form as a ContentDialog whose controls start from the given task's values, or from
 * defaults when adding. The due-date pickers and the reminder list show or hide as their check
 * boxes are ticked. On Save, the handler reads every control into a draft and validates it. A
 * rejected draft shows its error text and keeps the dialog open. An accepted draft is stored in a
 * captured variable, which is returned only when the dialog ends through the primary button.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace FuneralCRM.WinUI;

/// <summary>
/// In-app dialog for adding a task or editing one. <paramref name="source"/> is null
/// to add, otherwise the open task whose fields are pre-filled. Returns the draft the user
/// asked for, or null when cancelled. The draft is checked by <see cref="CoreTaskRules"/>
/// before the dialog closes.
/// </summary>
internal static class CoreTaskEditorDialog
{
    public static async Task<CoreTaskDraft?> ShowAsync(
        XamlRoot root, string title, CoreTaskDetail? source, IReadOnlyList<CoreStaffMember> staff)
    {
        var type = new ComboBox { Width = 300, Header = "Type" };
        foreach (var done in CoreTaskRules.AllTaskTypes)
        {
            type.Items.Add(new ComboBoxItem { Content = CoreTaskRules.LabelFor(done), Tag = done });
        }
        // A null source looks up "TASK". A type not found in the list gives -1, which Math.Max
        // turns into 0, so the first type is selected.
        type.SelectedIndex = Math.Max(0, CoreTaskRules.AllTaskTypes.IndexOf(source?.Type ?? "TASK"));

        var name = new TextBox { Header = "Task", Text = source?.Title ?? string.Empty, Width = 300 };
        var notes = new TextBox
        {
            Header = "Notes", Text = source?.Notes ?? string.Empty, Width = 300,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110
        };

        // The due date is offered, not forced: a calendar and a time picker are shown only
        // while the box is ticked.
        var hasDue = new CheckBox
        {
            Content = "Set a due date",
            IsChecked = source?.DueAt is not null
        };
        // With no stored due date, the current moment converted by BusinessTime.ToBusiness seeds
        // the pickers, so ticking the box starts them at now.
        var local = BusinessTime.ToBusiness(source?.DueAt ?? DateTimeOffset.UtcNow);
        var dueBox = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Visibility = hasDue.IsChecked == true ? Visibility.Visible : Visibility.Collapsed,
            Children =
            {
                new CalendarView
                {
                    SelectionMode = CalendarViewSelectionMode.Single,
                    IsTodayHighlighted = true,
                    Width = 320
                },
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = "Time", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"] },
                        new TimePicker { MinuteIncrement = 15 }
                    }
                }
            }
        };
        // The calendar and time picker are read back from dueBox by child position, so reordering
        // either Children collection breaks these casts.
        var calendar = (CalendarView)dueBox.Children[0];
        ((CalendarView)dueBox.Children[0]).SelectedDates.Add(local.Date);
        var time = (TimePicker)((StackPanel)dueBox.Children[1]).Children[1];
        time.Time = local.TimeOfDay;
        hasDue.Checked += (_, _) => dueBox.Visibility = Visibility.Visible;
        hasDue.Unchecked += (_, _) => dueBox.Visibility = Visibility.Collapsed;

        var assignee = new ComboBox { Width = 300, Header = "Assignee" };
        // The Unassigned item carries a null tag, so saving it gives the draft a null assignee id
        // and name.
        assignee.Items.Add(new ComboBoxItem { Content = "Unassigned", Tag = (CoreStaffMember?)null });
        foreach (var member in staff)
        {
            assignee.Items.Add(new ComboBoxItem { Content = $"{member.Name} ({member.Role})", Tag = member });
            // Items.Count - 1 is the index of the item just added, which selects the staff member
            // whose id matches the task's assignee.
            if (member.Id == source?.AssigneeId) assignee.SelectedIndex = assignee.Items.Count - 1;
        }
        // When no member matched, because there is no source, no assignee, or the assignee is not
        // in the staff list, Unassigned is selected.
        if (assignee.SelectedItem is null) assignee.SelectedIndex = 0;

        var hasReminder = new CheckBox
        {
            Content = "Remind me before it is due",
            IsChecked = source?.ReminderMinutes is not null
        };
        var period = new ComboBox
        {
            Width = 300, Header = "Remind me this long before",
            Visibility = hasReminder.IsChecked == true ? Visibility.Visible : Visibility.Collapsed
        };
        // With no stored reminder, one day (1440 minutes) is preselected, so ticking the reminder
        // box later shows "1 day".
        var wanted = source?.ReminderMinutes ?? 1440;
        // Only whole-number options are offered; a stored value that is not one of them
        // falls back to one day.
        (string Label, int Minutes)[] options =
        [
            ("15 minutes", 15), ("30 minutes", 30), ("1 hour", 60),
            ("2 hours", 120), ("1 day", 1440), ("3 days", 4320), ("10 days", 14400)
        ];
        // For example, a stored 45 matches no option, so wanted becomes 1440 and "1 day" is
        // selected.
        if (options.All(o => o.Minutes != wanted)) wanted = 1440;
        foreach (var (label, minutes) in options)
        {
            period.Items.Add(new ComboBoxItem { Content = label, Tag = minutes });
            if (minutes == wanted) period.SelectedIndex = period.Items.Count - 1;
        }
        hasReminder.Checked += (_, _) => period.Visibility = Visibility.Visible;
        hasReminder.Unchecked += (_, _) => period.Visibility = Visibility.Collapsed;

        var error = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerBrush"],
            TextWrapping = TextWrapping.Wrap
        };

        var dialog = new ContentDialog
        {
            Title = title,
            XamlRoot = root,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 16,
                Children = { type, name, notes, hasDue, dueBox, assignee, hasReminder, period, error }
            }
        };

        // The handler only sets this variable when validation passes, so it stays null after a
        // failed Save.
        CoreTaskDraft? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var picked = (assignee.SelectedItem as ComboBoxItem)?.Tag as CoreStaffMember;
            var draft = new CoreTaskDraft(
                name.Text,
                (string)((ComboBoxItem)type.SelectedItem).Tag,
                notes.Text,
                hasDue.IsChecked == true ? BusinessTime.FromBusiness(calendar.SelectedDates.Count > 0
                    ? calendar.SelectedDates[0].Date.Add(time.Time) : local.Date.Add(time.Time)) : null,
                picked?.Id,
                picked?.Name,
                source?.OrderId,
                hasReminder.IsChecked == true,
                hasReminder.IsChecked == true && period.SelectedItem is ComboBoxItem cb && cb.Tag is int mins
                    ? mins : null);
            try
            {
                CoreTaskRules.Validate(draft);
                result = draft;
            }
            catch (CoreApiException ex)
            {
                error.Text = CoreTaskRules.ErrorText(ex);
                // Setting Cancel keeps the dialog open with the message shown, so the user can
                // correct the fields and press Save again.
                args.Cancel = true;
            }
        };

        // Cancel or any other close returns null. The captured draft is returned only when a
        // validated Save closed the dialog.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? result : null;
    }
}
