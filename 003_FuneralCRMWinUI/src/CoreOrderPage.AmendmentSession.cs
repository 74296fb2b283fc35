/*
 * Implements three actions on an order amendment: save the draft, freeze and submit it after a
 * confirmation dialog, or discard it. Each action first captures the form into the buffer and
 * flushes it. After every await it calls page.Guard with the session's version and token, so stale
 * work stops before touching the page. The revision sent to the amendment service is read
 * atomically from the page's amendmentRevision field.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Domain;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using InputCursor = Microsoft.UI.Input.InputCursor;
using Clipboard = Windows.ApplicationModel.DataTransfer.Clipboard;
using ClipboardDataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;
using PointerEventHandler = Microsoft.UI.Xaml.Input.PointerEventHandler;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;
namespace FuneralCRM.WinUI;
public sealed partial class CoreOrderPage : Page
{
private sealed partial class AmendmentSession
{
internal async Task SaveAmendmentAsync()
{
        // Capturing and flushing come before any service call, so the service receives the latest
        // edits.
        page.CaptureAmendment(buffer);
        await buffer.FlushAsync();
        await page.Guard(version, ct);
        // Interlocked.Read reads the 64-bit revision as one atomic value.
        await page.Services.Amendments.RebindAsync(context, orderId, Interlocked.Read(ref page.amendmentRevision), ct);
        await page.Guard(version, ct);
        await page.Load();
    }

    internal async Task FreezeAndSubmitAmendmentAsync()
    {
        page.CaptureAmendment(buffer);
        await buffer.FlushAsync();
        await page.Guard(version, ct);
        // The changed-field list compares the view, with its form replaced by the current checkout
        // form, using the order country's timezone.
        var changed = CoreAmendmentUiProjection.Changed(page.amendmentView with { Form = page.checkoutForm }, context.Country.Timezone);
        var summary = new StackPanel { Spacing = 8 };
        summary.Children.Add(new TextBlock
        {
            Text = $"Изменённые поля: {(changed.Count == 0 ? "нет" : string.Join(", ", changed.Select(CoreCheckoutPresentation.Label)))}",
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var line in page.amendmentView.Lines)
        {
            // Lines added during the amendment have no match in the original, so original is null
            // for them.
            var original = entry.View.Original.Lines.SingleOrDefault(l => l.Id == line.Id);
            // The name falls back from the original line, to the catalog product with the same
            // server id, to a placeholder.
            var productName = original?.Name ?? page.amendmentCatalog?.Products.SingleOrDefault(p => p.Record.ServerId == line.ProductId)?.Name ?? "Добавленная позиция";
            // Clear shows no size, Select looks up the catalog option, and any other kind keeps
            // the original line's size.
            var sizeName = line.Size.Kind switch
            {
                CoreSizeChangeKind.Clear => "Без размера",
                CoreSizeChangeKind.Select => page.amendmentCatalog?.SizeOptions.SingleOrDefault(o => o.Record.ServerId == line.Size.OptionId)?.Name ?? "Выбранный размер",
                _ => original?.SizeSelection?.Name ?? "Без размера"
            };
            // The old price is shown only when the line existed and its quote intent is Preserve.
            var price = line.Quote == CoreAmendmentQuoteIntent.Preserve && original != null
                ? $"прежняя цена {Money.Format(original.UnitPriceCents)}"
                : "актуальная цена, проверит сервер";
            summary.Children.Add(new TextBlock { Text = $"{productName} · {line.Quantity} · {sizeName} · {price}", TextWrapping = TextWrapping.Wrap });
        }
        summary.Children.Add(new TextBlock { Text = "Отсутствующие позиции будут удалены. Итоговую стоимость проверит сервер.", TextWrapping = TextWrapping.Wrap });
        // Close is the default button, so pressing Enter goes back instead of submitting.
        var dialog = new ContentDialog { Title = "Сохранить изменения заказа?", Content = new ScrollViewer { Content = summary, MaxHeight = 500 }, PrimaryButtonText = "Отправить", CloseButtonText = "Назад", DefaultButton = ContentDialogButton.Close, XamlRoot = page.XamlRoot };
        // Any result other than Primary, including dismissal, returns before anything is sent.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await page.Guard(version, ct);
        // A new Guid string is created for each submission attempt.
        var intent = await page.Services.Amendments.FreezeAsync(context, orderId, Interlocked.Read(ref page.amendmentRevision), Guid.NewGuid().ToString(), page.amendmentCatalog, ct);
        await page.Guard(version, ct);
        try
        {
            var result = await page.Services.Amendments.RecoverAsync(context, intent.CommandId, ct: ct);
            await page.Guard(version, ct);
            // Only a Confirmed state opens the order view; any other state reloads the amendment.
            if (result.State == CoreIntentState.Confirmed) page.Open("order", orderId); else await page.Load();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            await page.Guard(version, ct);
            await page.Load();
            // The freeze has already been sent, so the message says the outcome is unconfirmed
            // rather than failed.
            if (page.active) page.status.Text = "Результат отправки пока не подтверждён. " + Message(ex);
        }
    }

    internal async Task CancelEditAsync()
    {
        page.CaptureAmendment(buffer);
        await buffer.FlushAsync();
        await page.Guard(version, ct);
        await page.Services.Amendments.DiscardAsync(context, orderId, Interlocked.Read(ref page.amendmentRevision), ct);
        await page.Guard(version, ct);
        page.Open("order", orderId);
    }
}
}
