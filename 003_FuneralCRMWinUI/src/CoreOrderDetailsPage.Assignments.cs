/*
 * Runs the two assignment writes on an order page. Assign collects a staff member, one or more
 * service types, a responsible flag and a note in a dialog. Act removes, rejects or otherwise acts
 * on an existing assignment, and asks for confirmation only on removal and rejection. Both capture
 * the page generation and stop token before any await, pass them to Guard after the dialog, take a
 * fresh session snapshot and validate it against Context before writing. A write exception is
 * held, the page reloads only if it is still active and on the same generation, and then the
 * exception is rethrown.
 */
#nullable enable
namespace FuneralCRM.WinUI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application;
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

public sealed partial class CoreOrderDetailsPage : Page
{
    async Task Assign(IReadOnlyList<CoreStaffMember> staff, CoreSnapshot snapshot, string id, string status)
    {
        if (!active) return;
        // Captured before any await, so a later comparison can tell whether the page was reloaded
        // or left while the dialog was open.
        var generation = this.generation;
        // Without a stop source, every call below runs with CancellationToken.None.
        var cancel = stop?.Token ?? CancellationToken.None;
        // An empty list is replaced by staff fetched for the snapshot the caller passed in.
        if (staff.Count == 0) staff = await Services.AssignmentWrites.StaffAsync(snapshot, cancel, true);
        var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
        var who = new ComboBox { Header = "Сотрудник", PlaceholderText = "Выберите сотрудника", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var member in staff) who.Items.Add(new ComboBoxItem { Content = member.Name + " · " + member.Role, Tag = member.Id });
        panel.Children.Add(who);
        panel.Children.Add(new TextBlock { Text = "Работы", Foreground = Brush("MutedBrush") });
        // One checkbox per service type, each tagged with its type string, which is read back when
        // the write is built.
        var boxes = CoreOrderAssignments.ServiceTypes.Select(t => new CheckBox { Content = CoreOrderAssignments.ServiceTypeTitle(t), Tag = t }).ToArray();
        foreach (var item in boxes) panel.Children.Add(item);
        ToggleSwitch responsible;
        TextBox note;
        panel.Children.Add(responsible = new ToggleSwitch { Header = "Ответственный по заказу" });
        panel.Children.Add(note = new TextBox { Header = "Комментарий", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 4000 });
        panel.Children.Add(new TextBlock { Text = "Начисление за работу посчитает сервер по ставкам каталога.", Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { Title = "Назначить сотрудника", Content = new ScrollViewer { Content = panel }, PrimaryButtonText = "Назначить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, IsPrimaryButtonEnabled = false, XamlRoot = XamlRoot };
        // The primary button is enabled only when the selected item carries a string id tag and at
        // least one box is checked. The same test is wired to every checkbox below, so changing
        // either input re-evaluates it.
        who.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = who.SelectedItem is ComboBoxItem selected && selected.Tag is string && boxes.Any(c => c.IsChecked == true);
        foreach (var item in boxes)
        {
            item.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = who.SelectedItem is ComboBoxItem selected && selected.Tag is string && boxes.Any(c => c.IsChecked == true);
            item.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = who.SelectedItem is ComboBoxItem selected && selected.Tag is string && boxes.Any(c => c.IsChecked == true);
        }
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await Guard(generation, cancel);
        // The snapshot is read again after the dialog instead of reusing the parameter, so the
        // write works from state taken after the user's choice.
        var current = await App.CoreClient.Session.SnapshotAsync(cancel);
        Context.Validate(current);
        var types = boxes.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToArray();
        Exception? failure = null;
        // Both casts hold because the primary button stays disabled until a ComboBoxItem with a
        // string tag is selected.
        try { await Services.AssignmentWrites.AssignAsync(current, id, status, (string)((ComboBoxItem)who.SelectedItem).Tag!, types, responsible.IsOn, note.Text, cancel); }
        catch (Exception ex) { failure = ex; }
        // The reload runs even after a failed write. A changed generation or an inactive page
        // skips it.
        if (active && generation == this.generation) await Load();
        if (failure is not null) throw failure;
    }

    async Task Act(FuneralCRM.Application.CoreApi.CoreOrderAssignment a, string? action, string status, string removeText = "Назначение будет снято.")
    {
        if (!active) return;
        var generation = this.generation;
        var cancel = stop?.Token ?? CancellationToken.None;
        // A null action means removal, with a caller-supplied message. "reject" gets a fixed
        // warning dialog, and any other action runs with no dialog.
        ContentDialog? dialog = action is null ? new ContentDialog { Title = "Снять назначение?", Content = removeText, PrimaryButtonText = "Снять", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot } : action == "reject" ? new ContentDialog { Title = "Отказаться от назначения?", Content = "Начисление за работу обнулится.", PrimaryButtonText = "Отказаться", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot } : null;
        if (dialog is not null && await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await Guard(generation, cancel);
        var current = await App.CoreClient.Session.SnapshotAsync(cancel);
        Context.Validate(current);
        Exception? failure = null;
        // Removal also passes the status. Other actions pass only the assignment and the action
        // string.
        try { if (action is null) await Services.AssignmentWrites.RemoveAsync(current, status, a, cancel); else await Services.AssignmentWrites.ActAsync(current, a, action, cancel); }
        catch (Exception ex) { failure = ex; }
        if (active && generation == this.generation) await Load();
        if (failure is not null) throw failure;
    }
}
