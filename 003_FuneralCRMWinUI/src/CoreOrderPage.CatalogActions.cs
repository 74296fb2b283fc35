/*
 * Fills the checkout form from a chosen client, deceased or cemetery record, and adds a product
 * line to a draft cart order. Both methods call Guard(version, ct) after each await before
 * touching page state. The checkout buffer is flushed before directories are read and again before
 * Load redraws the page, so the redrawn form matches the stored one. The cart method reuses the
 * first draft without a frozen command id, or starts a new order id.
 */
using FuneralCRM.Application.CoreApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI.Core;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage
{
    private async Task FillFromDirectoryAsync((string ApiName, string Title) pair, long version, CancellationToken ct)
    {
        await checkoutBuffer.FlushAsync();
        await Guard(version, ct);
        var directories = await Services.Directories.RefreshAsync(Context, ct);
        await Guard(version, ct);
        var query = new TextBox { Header = "Поиск" };
        var choices = new ComboBox { Header = "Запись", HorizontalAlignment = HorizontalAlignment.Stretch };
        var copyCemetery = new CheckBox
        {
            Content = "Скопировать координаты кладбища в координаты места",
            Visibility = pair.ApiName == "cemeteries" ? Visibility.Visible : Visibility.Collapsed
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(query);
        panel.Children.Add(choices);
        panel.Children.Add(copyCemetery);
        // Any ApiName other than "clients" or "deceased" falls through to cemeteries, the one case
        // where the copy checkbox is shown.
        IEnumerable<(string Id, string Title)> options = pair.ApiName switch
        {
            "clients" => directories.Clients.Select(c => (c.Record.ServerId, c.FullName)),
            "deceased" => directories.Deceased.Select(c => (c.Record.ServerId, c.FullName)),
            _ => directories.Cemeteries.Select(c => (c.Record.ServerId, c.Name))
        };
        // Rebuilds the list on each keystroke with a case-insensitive, current-culture substring
        // match, capped at 50 entries, and preselects the first; with no match the list stays
        // empty.
        void refill()
        {
            choices.Items.Clear();
            foreach (var option in options.Where(x => x.Title.Contains(query.Text, StringComparison.CurrentCultureIgnoreCase)).Take(50))
                choices.Items.Add(new ComboBoxItem { Content = option.Title, Tag = option.Id });
            if (choices.Items.Count > 0)
                choices.SelectedIndex = 0;
        }
        query.TextChanged += (_, _) => refill();
        refill();
        var dialog = new ContentDialog
        {
            Title = pair.Title,
            Content = panel,
            PrimaryButtonText = "Выбрать",
            CloseButtonText = "Назад",
            XamlRoot = XamlRoot
        };
        // Cancelling, or confirming with an empty list, ends the action with the form untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary ||
            choices.SelectedItem is not ComboBoxItem selected)
            return;
        await Guard(version, ct);
        var scope = Scope;
        var plan = CoreCheckoutFillPlan.From(scope, directories, pair.ApiName,
            (string)selected.Tag, CoreCheckoutSchema.CanSeeProtected(Context.ServerRole, Context.Permissions), Context.Country.Timezone,
            copyCemetery.IsChecked == true);
        if (plan.RequiresOverwrite(checkoutForm))
        {
            var confirm = new ContentDialog
            {
                Title = "Заменить заполненные поля?",
                Content = "Выбранная запись заменит соответствующие имя, адрес и телефон или данные умершего и кладбища. Остальные поля сохранятся.",
                PrimaryButtonText = "Заменить",
                CloseButtonText = "Назад",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                return;
            await Guard(version, ct);
        }
        // The new form is captured and flushed before the reload so the redrawn controls show the
        // stored values.
        checkoutForm = plan.Apply(checkoutForm, true);
        checkoutCapture(checkoutForm);
        await checkoutBuffer.FlushAsync();
        await Guard(version, ct);
        await Load();
        status.Text = "Поля заполнены. Проверьте их перед оформлением.";
    }

    private async Task AddLineAsync(CoreProductDetails detail, TextBox quantityBox, ComboBox sizes, TextBox noteBox, CancellationToken ct, long version)
    {
        var quantity = ParseQuantity(quantityBox.Text);
        var size = (sizes.SelectedItem as ComboBoxItem)?.Tag as CoreDetailSizeOption;
        var drafts = await Services.Journal.ListDraftsAsync(Scope, ct);
        await Guard(version, ct);
        // If every draft is frozen or none exist, a fresh GUID becomes the id of a new order.
        var orderId = drafts.FirstOrDefault(d => d.FrozenCommandId is null)?.OrderId;
        if (orderId is null)
            orderId = Guid.NewGuid().ToString();
        var line = new CoreDraftLine(Guid.NewGuid().ToString(), detail.Product.Record.ServerId,
            detail.Product.Record.Version, detail.Product.Name, quantity,
            checked(detail.Product.UnitPriceCents + (size?.ExtraPriceCents ?? 0)),
            size is null
                ? new CoreDraftSizeChange(CoreSizeChangeKind.Clear, null, null)
                : new CoreDraftSizeChange(CoreSizeChangeKind.Select, size.Record.ServerId, size.Record.Version),
            size?.Name, noteBox.Text);
        // The updater appends the line to a new array, so the draft's earlier lines are kept.
        await Services.Cart.UpdateAsync(Context, orderId!, d => d with
        {
            Lines = d.Lines.Append(line).ToArray()
        }, ct);
        await Guard(version, ct);
        Open("cart", orderId!);
    }
}
