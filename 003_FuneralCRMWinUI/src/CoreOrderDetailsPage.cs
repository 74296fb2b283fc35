/*
 * Builds the content of an order details page's tabs: label/value field cards, the order's item
 * lines, the staff-assignment tab and the payments tab with its entry form. `Items` and `Payments`
 * read the loaded `details` and expect it to be non-null. `Staff` is asynchronous. It captures
 * `orderId` and a `version` number up front, then after each await checks `version` against
 * `generation`, along with `tab`, `orderId` and `active`. Results that arrive after the user has
 * moved on are dropped. Buttons route their work through `Run`, which receives the clicked button
 * and a delegate that calls `Assign`, `Act` or `Pay`.
 */
#pragma warning restore CS8618, CS8600, CS1998
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using FuneralCRM.Domain.Orders;
using FuneralCRM.Domain.Time;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderDetailsPage : Page
{
    /// <summary>
    /// Stacks one two-column row per entry inside a rounded bordered card. The label sits in a
    /// fixed 220-wide column and the selectable value fills the rest. An empty list still returns
    /// an empty card.
    /// </summary>
    private Border FieldGroup(IReadOnlyList<CoreOrderPlanRow> rows)
    {
        var stack = new StackPanel();
        for (var i = 0; i < rows.Count; i++)
        {
            // Only rows after the first get a one-pixel top border, so lines appear between rows
            // but not above the first one.
            var grid = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(0, 9, 0, 9),
                BorderBrush = i > 0 ? Brush("BorderBrush") : null,
                BorderThickness = i > 0 ? new Thickness(0, 1, 0, 0) : new Thickness(0),
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = rows[i].Label, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            var value = new TextBlock { Text = rows[i].Value, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            stack.Children.Add(grid);
        }
        return new Border
        {
            Background = White,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 2, 14, 2),
            Child = stack,
        };
    }

    /// <summary>
    /// Shows a placeholder and stops when there are no lines; otherwise it adds one card per line.
    /// </summary>
    private void Items(Panel target)
    {
        if (details!.Items.Count == 0)
        {
            target.Children.Add(Empty("Позиции отсутствуют"));
            return;
        }
        // Decided once from permissions; it controls both the price text and the right-hand total
        // column.
        var finance = CoreOrderCard.ShowsFinance(Context.Permissions);
        foreach (var line in details.Items)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var stack = new StackPanel { Spacing = 3 };
            // A chosen size is appended after a dash, e.g. a line "Coffin" with size "L" reads
            // "Coffin — L".
            stack.Children.Add(new TextBlock { Text = line.Name + (line.SizeSelection is null ? "" : " — " + line.SizeSelection.Name), FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Without finance access only the quantity and unit are shown. A blank unit falls back
            // to "шт", and other units are trimmed, so " м " becomes "м".
            stack.Children.Add(new TextBlock { Text = finance ? CoreOrderCard.LineText(line.Quantity, line.Unit, line.UnitPriceCents) : CoreStockProjection.QuantityText(line.Quantity) + " " + (string.IsNullOrWhiteSpace(line.Unit) ? "шт" : line.Unit.Trim()), Foreground = Brush("MutedBrush") });
            if (!string.IsNullOrWhiteSpace(line.Note)) stack.Children.Add(new TextBlock { Text = line.Note, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(stack);
            if (finance)
            {
                var total = new TextBlock { Text = Money.Format(line.LineTotalCents), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(total, 1);
                grid.Children.Add(total);
            }
            target.Children.Add(Card(grid));
        }
    }

    /// <summary>
    /// Puts a loading placeholder into the panel first, then replaces it once the data arrives. The
    /// order id is copied before any await so the later comparison can tell whether the page
    /// switched to another order meanwhile.
    /// </summary>
    private async Task Staff(Panel target, string status, long version, CancellationToken ct)
    {
        var id = orderId;
        target.Children.Add(Empty("Загружаем сотрудников…"));
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            var rows = await Services.Assignments.ReadAsync(snapshot, id, ct);
            IReadOnlyList<CoreStaffMember> staff = Array.Empty<CoreStaffMember>();
            // Cancellation is rethrown to end the load. Any other staff-list failure is swallowed,
            // leaving `staff` empty so assignments still render, just without resolved names.
            try { staff = await Services.AssignmentWrites.StaffAsync(snapshot, ct); } catch (OperationCanceledException) { throw; } catch { }
            // Ids are matched case-insensitively. If an id appears twice, the last member's name
            // wins.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in staff) names[member.Id] = member.Name;
            // Run after every await and before touching the panel. If the user left the Staff tab
            // or opened a different order, nothing is drawn.
            await Guard(version, ct);
            if (tab != Tab.Staff || orderId != id) return;
            // Removes the loading placeholder.
            target.Children.Clear();
            var organization = snapshot.Context.Organization;
            var actorId = snapshot.Credentials.User.Id;
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new StackPanel { Children = { new TextBlock { Text = "Назначить сотрудника", FontSize = 16, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = "Бригада и ответственные", Foreground = Brush("MutedBrush") } } });
            // The add button appears only when the organization and the current order status allow
            // assigning.
            if (CoreOrderAssignments.CanAssign(organization, status))
            {
                var add = new Button { Content = "Добавить", VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(add, 1);
                head.Children.Add(add);
                // The handler captures this load's staff list and snapshot, so `Assign` works with
                // data as of this render.
                add.Click += async (_, _) => await Run(add, () => Assign(staff, snapshot, id!, status));
            }
            target.Children.Add(Card(head));
            // The header card is already in place, so an empty assignment list still offers the
            // add button above the message.
            if (rows.Count == 0)
            {
                target.Children.Add(Empty("Нет назначенных сотрудников"));
                return;
            }
            foreach (var a in rows)
            {
                var stack = new StackPanel { Spacing = 4 };
                // Null when the staff list failed to load or has no member with this id; `Title`
                // receives that null.
                var name = names.GetValueOrDefault(a.StaffId);
                stack.Children.Add(new TextBlock { Text = CoreOrderAssignments.Title(a, name), FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = CoreAssignmentLines.Services(a.Dates), Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new TextBlock { Text = CoreOrderAssignments.StatusLine(a, Context.Permissions, Context.UserId), Foreground = Brush("MutedBrush") });
                if (!string.IsNullOrWhiteSpace(a.Notes)) stack.Children.Add(new TextBlock { Text = a.Notes, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
                foreach (var date in CoreAssignmentLines.Dates(a.Dates)) stack.Children.Add(new TextBlock { Text = date, Foreground = Brush("MutedBrush") });
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                foreach (var (text, action) in CoreOrderAssignments.OwnActions(organization, actorId, a))
                {
                    var button = new Button { Content = text };
                    // Each action button passes its own action code to `Act`; the remove button
                    // below passes null instead.
                    button.Click += async (_, _) => await Run(button, () => Act(a, action, status));
                    actions.Children.Add(button);
                }
                if (CoreOrderAssignments.CanRemove(organization, status, a))
                {
                    var remove = new Button { Content = "Снять назначение", Foreground = Hex("#E53935") };
                    remove.Click += async (_, _) => await Run(remove, () => Act(a, null, status));
                    actions.Children.Add(remove);
                }
                // The button row is added only if at least one action or the remove button
                // applies.
                if (actions.Children.Count > 0) stack.Children.Add(actions);
                target.Children.Add(Card(stack));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // An error is shown only if the page is still active, this load is the current
            // generation and the Staff tab is still selected. Unlike the success path, the order
            // id is not rechecked here.
            if (!active || version != generation || tab != Tab.Staff) return;
            target.Children.Clear();
            target.Children.Add(Empty(Message(error)));
        }
    }

    /// <summary>
    /// The entry form is offered only when `canAct` is set and the status is not "DONE", compared
    /// case-insensitively. The list of payments is shown either way.
    /// </summary>
    private void Payments(Panel target, string status)
    {
        if (canAct && !string.Equals(status, "DONE", StringComparison.OrdinalIgnoreCase))
        {
            var form = new StackPanel { Spacing = 8 };
            var amount = new TextBox { Header = "Сумма, руб.", PlaceholderText = "Например: 150 или 150,50" };
            form.Children.Add(amount);
            var method = new ComboBox { Header = "Способ оплаты", MinWidth = 200 };
            foreach (var option in CoreOrderCard.PaymentMethods) method.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Code });
            // Preselects the first method, so a normal click always has a selected item.
            method.SelectedIndex = 0;
            form.Children.Add(method);
            var add = new Button { Content = "Добавить платёж", Background = Brush("PrimaryBrush"), Foreground = White };
            form.Children.Add(add);
            target.Children.Add(Card(form));
            // The amount is checked here; an unselected method falls back to the first one.
            add.Click += async (_, _) => await Run(add, () => Pay(null, null, null, ParseMoney(amount.Text),
                method.SelectedItem is ComboBoxItem item ? (string)item.Tag : CoreOrderCard.PaymentMethods[0].Code, "payments"));
        }
        // Voided payments are left out and the rest are sorted newest first. If `Payments` is
        // missing, the result is an empty array and the placeholder is shown.
        var rows = details!.Payments?.Payments.Where(p => !p.VoidedAt.HasValue).OrderByDescending(p => p.CreatedAt).ToArray() ?? [];
        if (rows.Length == 0)
        {
            target.Children.Add(Empty("Платежей пока нет"));
            return;
        }
        foreach (var p in rows)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel { Spacing = 3 };
            left.Children.Add(new TextBlock { Text = OrderDetailsProjection.PaymentTypeTitle(p.Type), FontWeight = FontWeights.SemiBold });
            // The stored creation time is converted to business time, then formatted with the
            // invariant culture so separators do not depend on the machine's locale.
            left.Children.Add(new TextBlock { Text = BusinessTime.ToBusiness(p.CreatedAt).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Foreground = Brush("MutedBrush") });
            if (!string.IsNullOrWhiteSpace(p.Note)) left.Children.Add(new TextBlock { Text = p.Note, Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(left);
            // The amount is held in cents and formatted by `Money.Format`.
            var amountText = new TextBlock { Text = Money.Format(p.AmountCents), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(amountText, 1);
            grid.Children.Add(amountText);
            target.Children.Add(Card(grid));
        }
    }
}
