/*
 * Builds parts of the order details page: the attachments list, a notice for an order command that
 * has not finished, the documents and signature menu, the order action menu and a wrapper that
 * runs button actions and turns errors into status text. Each async flow first copies the
 * `generation` counter into `version` and `orderId` into `id`. After each await it checks them
 * against the current values, or passes them to `Guard`, so a result that arrives after a reload
 * or after leaving the page does not change the UI. Server work follows one order: take a session
 * snapshot, check it with `Context.Validate`, then call the service. Failures are shown in the
 * shared `state` text block in the error color.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Windows.Graphics;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderDetailsPage : Page
{
    /// <summary>
    /// Shows the heading and a loading line at once. It then swaps the loading line for one row per
    /// attachment, or for a "no files" line when the list is empty.
    /// </summary>
    async System.Threading.Tasks.Task Files(
        StackPanel target, long version, CancellationToken ct)
    {
        // The order id is copied before any await; the check after loading drops the result if the
        // page moved to another order meanwhile.
        var id = orderId;
        target.Children.Add(new TextBlock
        {
            Text = "Файлы", FontSize = 17, FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush"),
        });
        var list = new StackPanel { Spacing = 6 };
        target.Children.Add(list);
        list.Children.Add(new TextBlock
        {
            Text = "Загружаем файлы…", Foreground = Brush("MutedBrush"),
        });
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            var files = await Services.Files.ReadAsync(snapshot, id, ct);
            // Both the generation check and the order id check must pass before the placeholder is
            // touched. Otherwise a slow response for an older load could fill the list of a newer
            // one.
            await Guard(version, ct);
            if (orderId != id) return;
            // This removes the loading placeholder added above.
            list.Children.Clear();
            if (files.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "Файлов пока нет",
                    Foreground = Brush("MutedBrush"),
                });
                return;
            }
            foreach (var file in files)
            {
                // The star column takes the remaining width for the wrapped text and the auto
                // column fits the open button.
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
                row.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(new TextBlock
                {
                    Text = CoreOrderFiles.TypeTitle(file.Type),
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                // The file name is followed by " · " and the creation time converted to business
                // time with a fixed invariant pattern. Without `CreatedAt` only the file name is
                // shown.
                text.Children.Add(new TextBlock
                {
                    Text = file.Filename + (file.CreatedAt is { } created
                        ? " · " + FuneralCRM.Domain.Time.BusinessTime
                            .ToBusiness(created).ToString(
                                "dd.MM.yyyy HH:mm",
                                System.Globalization.CultureInfo.InvariantCulture)
                        : ""),
                    Foreground = Brush("MutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                });
                row.Children.Add(text);
                var open = new Button
                {
                    Content = "Открыть", VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(open, 1);
                row.Children.Add(open);
                // The handler closes over this row's file and the copied id, so a later click
                // opens exactly this attachment.
                var captured = file;
                // `Run` blocks the button and the page body while the attachment opens and shows
                // any failure in the status line.
                open.Click += async (_, _) => await Run(open, () => OpenAttachment(id, captured));
                list.Children.Add(row);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Cancellation shows nothing. Other errors are also dropped when the page is inactive
            // or a newer load has started, so they do not overwrite newer content.
            if (!active || version != generation) return;
            list.Children.Clear();
            list.Children.Add(new TextBlock
            {
                Text = exception is CoreApiException {
                    Code: "phone_permission_required"
                }
                    ? "Файлы заказа недоступны для этой учётной записи."
                    : "Не удалось загрузить файлы. Обновите заказ.",
                Foreground = Brush("MutedBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>
    /// Builds the notice shown while an order command is still unresolved. The command kind comes
    /// from the path suffix: `/payments` is a payment, `/confirm` a confirmation, `/complete` a
    /// completion, and any other path a generic order change.
    /// </summary>
    Microsoft.UI.Xaml.Controls.StackPanel IntentPanel(
        CoreOrderIntent intent, long version, CancellationToken ct)
    {
        var panel = new StackPanel { Spacing = 8 };
        var action = intent.Path.EndsWith("/payments")
            ? "Платёж"
            : intent.Path.EndsWith("/confirm") ? "Подтверждение заказа"
            : intent.Path.EndsWith("/complete") ? "Завершение заказа" : "Изменение заказа";
        // Any state not listed, for example a new enum value, falls back to the "not finished"
        // text.
        var status = intent.State switch
        {
            CoreIntentState.Pending => "ожидает отправки",
            CoreIntentState.Unknown => "результат пока неизвестен",
            CoreIntentState.Conflict => "конфликт версии",
            CoreIntentState.CancelRequested => "ожидается прекращение попытки",
            _ => "не завершена",
        };
        panel.Children.Add(new TextBlock
        {
            Text = $"{action}: {status}. Действия с заказом доступны после проверки.",
            TextWrapping = TextWrapping.Wrap,
        });
        // A pending command offers to continue sending; every other state offers a status check.
        var check = new Button
        {
            Content = intent.State == CoreIntentState.Pending
                ? "Продолжить отправку" : "Проверить статус",
        };
        // The handler gets the same load version and token as the panel that created it.
        check.Click += IntentHandler(check, intent, version, ct);
        panel.Children.Add(check);
        return panel;
    }

    /// <summary>
    /// Builds the documents section: a line saying whether a customer signature is stored, and one
    /// drop-down button with document and signing entries.
    /// </summary>
    Microsoft.UI.Xaml.Controls.StackPanel SignaturePanel(
        CoreClientSignature? current)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Документы", FontSize = 17, FontWeight = FontWeights.Bold,
            Foreground = Brush("PrimaryBrush"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = current == null
                ? "Подпись заказчика не сохранена."
                : "Подпись заказчика сохранена — будет напечатана в Договоре, Счёте-заказе и Акте.",
            Foreground = Brush("MutedBrush"), TextWrapping = TextWrapping.Wrap,
        });
        // Finance visibility decides which document kinds are listed and whether the act can be
        // signed.
        var finance = CoreOrderCard.ShowsFinance(Context.Permissions);
        // Signing entries appear only when the service is writable and the server role allows it.
        var sign = CoreOrderCard.CanSignClient(
            Context.Service.CanWrite, Context.ServerRole);
        var menu = new MenuFlyout();
        var open = new Button { Content = "Документы ▾" };
        foreach (var kind in CoreOrderDocuments.Menu(finance))
        {
            var item = new MenuFlyoutItem { Text = CoreOrderDocuments.MenuTitle(kind) };
            // Each document entry renders one kind with the stored signature, no newly drawn image
            // and no warning.
            item.Click += async (_, _) => await DocumentsAsync([kind], current, null, null);
            menu.Items.Add(item);
        }
        if (sign)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            var contract = new MenuFlyoutItem { Text = "Подписать договор" };
            // The contract uses its own capture flow. The act and the signature change both use
            // `SignDocumentAsync`, with `act` set to true and false.
            contract.Click += async (_, _) => await CaptureCustomerSignature(current);
            menu.Items.Add(contract);
            if (finance)
            {
                var act = new MenuFlyoutItem { Text = "Подписать акт" };
                act.Click += async (_, _) => await SignDocumentAsync(true, current);
                menu.Items.Add(act);
            }
            // The label depends on whether a signature is already stored.
            var change = new MenuFlyoutItem {
                Text = CoreClientSignatureFlow.MenuTitle(current != null),
            };
            change.Click += async (_, _) => await SignDocumentAsync(false, current);
            menu.Items.Add(change);
        }
        open.Flyout = menu;
        panel.Children.Add(open);
        return panel;
    }

    /// <summary>
    /// Renders the requested document kinds to HTML and shows each one in a preview dialog.
    /// Writable sessions also get a save-signature callback and a PDF upload.
    /// </summary>
    async System.Threading.Tasks.Task DocumentsAsync(
        IReadOnlyList<FuneralCRM.Domain.Documents.DocumentKind> kinds,
        CoreClientSignature? current, byte[]? signedPng, string? warning)
    {
        // Without an active page, loaded details and an order id there is nothing to render, so it
        // returns with no message.
        if (!active || details is not { } read || orderId is not { } id) return;
        long version = generation;
        var ct = stop?.Token ?? CancellationToken.None;
        state.Text = "Готовим документ…";
        state.Foreground = Brush("MutedBrush");
        try
        {
            await Guard(version, ct);
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            var source = Services.Documents;
            // A missing organization profile becomes a `CoreApiException` so the catch below shows
            // the documents error text.
            var profile = await source.ProfileAsync(snapshot, ct)
                ?? throw new CoreApiException("organization_profile_required", 404);
            // Contacts are fetched only when a contract is among the kinds; other kinds get an
            // empty list.
            var contacts = kinds.Contains(FuneralCRM.Domain.Documents.DocumentKind.Contract)
                ? await source.ContactsAsync(snapshot, id, route.LocalId, ct)
                : [];
            // A newly drawn image takes priority. The stored signature is downloaded only when one
            // exists.
            var client = signedPng ?? (current == null ? null : await TryBytesAsync(ClientSignatureImage(snapshot, id, ct)));
            var stamp = await TryBytesAsync(SourceImage(source, snapshot, "stamp", ct));
            var signature = await TryBytesAsync(SourceImage(source, snapshot, "signature", ct));
            // The stamp, organization signature and customer signature bytes are embedded as data
            // URIs so the template needs no file paths.
            var assets = new FuneralCRM.Domain.Documents.DocumentAssets(
                CoreOrderDocuments.DataUri(stamp),
                CoreOrderDocuments.DataUri(signature),
                CoreOrderDocuments.DataUri(client));
            // Checked again after the downloads, since the user may have reloaded or left while
            // they ran.
            await Guard(version, ct);
            var fields = read.Checkout?.Fields;
            var Field = CheckoutField(fields);
            var pages = new List<(
                FuneralCRM.Domain.Documents.DocumentKind Kind, string Html)>();
            foreach (var kind in kinds)
            {
                // `Build` is told whether a customer signature image is available, along with
                // three checkout fields read through `Field`.
                var model = CoreOrderDocuments.Build(
                    kind, read, route.LocalId, profile, contacts,
                    assets.ClientSignatureUrl != null,
                    Field(CoreCheckoutKey.ClientName),
                    Field(CoreCheckoutKey.DeceasedName),
                    Field(CoreCheckoutKey.Address));
                // Each kind's template file is read from Assets/Templates under the app's base
                // directory.
                var template = await System.IO.File.ReadAllTextAsync(
                    System.IO.Path.Combine(System.AppContext.BaseDirectory,
                        "Assets", "Templates",
                        FuneralCRM.Domain.Documents.DocumentRenderer.TemplateName(kind)),
                    ct);
                // Rendering uses the local current time at the moment each page is built.
                pages.Add((kind, CoreOrderDocuments.Render(
                    kind, template, model, assets, DateTimeOffset.Now)));
            }
            // A warning stays visible in the error color while previews are open; with no warning
            // the status line is cleared.
            state.Text = warning ?? "";
            if (warning != null) state.Foreground = Hex("#E53935");
            // Previews open one after another. The loop stops between them if the page became
            // inactive or reloaded.
            foreach (var page in pages)
            {
                if (!active || version != generation) return;
                var filename = CoreOrderDocuments.FileName(
                    page.Kind, read.Order, signedPng != null);
                // Only writable sessions get a save callback. It takes a fresh snapshot, requires
                // the organization profile again, stores the image and reloads the page.
                Func<byte[], Task>? save = Context.Service.CanWrite
                    ? async png =>
                    {
                        // A signature drawn for an order that is no longer shown is not saved.
                        if (orderId != id) return;
                        await Guard(version, ct);
                        var latest = await App.CoreClient.Session.SnapshotAsync(ct);
                        Context.Validate(latest);
                        if (await Services.Documents.ProfileAsync(latest, ct) == null)
                            throw new CoreApiException("organization_profile_required", 404);
                        await Services.ClientSignature(latest, Scope)
                            .SaveAsync(id, png, current, ct);
                        await Load();
                    }
                    : null;
                await CoreDocumentPreview.ShowAsync(
                    XamlRoot, CoreOrderDocuments.Title(page.Kind), page.Html,
                    filename, warning, id, save, ct,
                    Context.Service.CanWrite ? PdfUpload(id, version, signedPng, page, filename, ct) : null);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Any warning from the signing step is kept at the front of the error text.
            if (!active || version != generation) return;
            state.Text = (warning == null ? "" : warning + " ")
                + CoreOrderDocuments.Message(exception);
            state.Foreground = Hex("#E53935");
        }
    }

    /// <summary>
    /// Lets the user draw a customer signature, tries to store it, then renders the signed
    /// documents with that drawing.
    /// </summary>
    async System.Threading.Tasks.Task SignDocumentAsync(
        bool act, CoreClientSignature? current)
    {
        if (!active || details is not { } read || orderId is not { } id) return;
        long version = generation;
        var ct = stop?.Token ?? CancellationToken.None;
        try
        {
            await Guard(version, ct);
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            // The profile is checked before the pad opens, so the user is not asked to sign when
            // documents cannot be built.
            if (await Services.Documents.ProfileAsync(snapshot, ct) == null)
            {
                state.Text = "Заполните реквизиты организации: Настройки → Реквизиты";
                state.Foreground = Hex("#E53935");
                return;
            }
            var png = await CoreSignaturePad.ShowAsync(XamlRoot);
            // A null result means the pad was closed without a signature.
            if (png == null) return;
            await Guard(version, ct);
            // A fresh snapshot is taken because the earlier one was obtained before the user spent
            // time on the pad.
            snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            Context.Validate(snapshot);
            string? warning = null;
            // A failed save does not stop the documents. Its message becomes a warning, and the
            // drawn image still goes into the documents. Cancellation is rethrown so the outer
            // handler ends the flow silently.
            try
            {
                await Services.ClientSignature(snapshot, Scope)
                    .SaveAsync(id, png, current, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                warning = CoreClientSignatureFlow.Message(exception)
                    + " Подпись не сохранена в заказе — документ сформирован с подписью только на этом листе.";
            }
            // `SignedSet` picks the kinds from the `act` flag and finance visibility.
            await DocumentsAsync(
                CoreOrderDocuments.SignedSet(
                    act,
                    CoreOrderCard.ShowsFinance(Context.Permissions)),
                current, png, warning);
            // Success is reported only after a clean save for the same load. The page reloads
            // first so it shows the stored signature.
            if (warning == null && active && version == generation)
            {
                await Load();
                if (active)
                {
                    state.Text = "Подпись заказчика сохранена";
                    state.Foreground = Hex("#2E7D32");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!active || version != generation) return;
            state.Text = CoreClientSignatureFlow.Message(exception);
            state.Foreground = Hex("#E53935");
        }
    }

    /// <summary>
    /// Builds the "more" menu from the order status and permissions and hides the button when the
    /// menu would be empty.
    /// </summary>
    void BuildMenu(string status, string serverId)
    {
        // Both status-based actions also require `canAct`.
        var complete = CoreOrderCard.ShowsComplete(status) && canAct;
        var confirm = CoreOrderCard.ShowsConfirm(status) && canAct;
        // This local `active` hides the page's `active` field inside this method. Null means the
        // active-order entry is not offered; otherwise it tells whether `activeStore` marks this
        // order active.
        bool? active = CoreOrderMenu.CanManageActive(status, confirm, complete, canAct)
            ? CoreActiveOrder.IsActive(activeStore, serverId) : null;
        var items = CoreOrderMenu.Items(
            complete, true,
            CoreOrderMenu.CanDelete(Context.ServerRole, Context.Service.CanWrite, false),
            active);
        var menu = new MenuFlyout();
        foreach (var item in items)
        {
            // A separator goes before an item only when something is already above it, so the menu
            // never starts with one.
            if (CoreOrderMenu.DividerBefore(item) && menu.Items.Count > 0)
                menu.Items.Add(new MenuFlyoutSeparator());
            var entry = new MenuFlyoutItem { Text = CoreOrderMenu.Label(item) };
            var glyph = item switch
            {
                CoreOrderMenuItem.Tasks => "\uE8FD",
                CoreOrderMenuItem.Complete => "\uE74D",
                _ => null,
            };
            if (glyph != null)
                entry.Icon = new FontIcon { Glyph = glyph };
            // The complete entry uses the error color.
            if (item == CoreOrderMenuItem.Complete)
                entry.Foreground = Hex("#E53935");
            entry.Click += MenuHandler(item, status, serverId);
            menu.Items.Add(entry);
        }
        // With no items the flyout is removed and the button collapsed, so no empty menu can open.
        more.Flyout = items.Count > 0 ? menu : null;
        more.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Confirmation uses the same `Pay` flow as payments, with fixed prompt texts, null in place of
    /// a value and `"confirm"` as the last argument.
    /// </summary>
    System.Threading.Tasks.Task ConfirmAsync() =>
        Pay("Подтвердить заказ?", "Заказ перейдёт в «Подтверждён».", "Подтвердить", null, "CASH", "confirm");

    /// <summary>
    /// Disables the clicked button and all input to the page body while `action` runs, shows any
    /// failure through `Message`, and re-enables both afterwards if the page is still active.
    /// </summary>
    async System.Threading.Tasks.Task Run(Button button, Func<System.Threading.Tasks.Task> action)
    {
        if (!active) return; long version = generation; button.IsEnabled = false;
        body.IsHitTestVisible = false;
        // Cancellation is swallowed, so cancelled actions leave no error text.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (active && version <= generation)
            { state.Text = Message(exception); state.Foreground = Hex("#E53935"); }
        }
        finally
        {
            if (active) { body.IsHitTestVisible = true; button.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Text that `TryParsePaymentAmount` rejects becomes an `invalid_money` error, which `Message`
    /// turns into the amount rules text.
    /// </summary>
    static decimal ParseMoney(string text)
    {
        if (!CoreOrderCard.TryParsePaymentAmount(text, out var amount))
            throw new FuneralCRM.Application.CoreApi.CoreApiException("invalid_money", null);
        return amount;
    }

    /// <summary>
    /// Maps `CoreApiException` codes to user texts, with a generic "refresh and check the command"
    /// text for unknown codes. Every other exception type gets the connection and load failure
    /// text.
    /// </summary>
    static string Message(Exception exception) => exception is FuneralCRM.Application.CoreApi.CoreApiException api
        ? api.Code switch
        {
            "order_readback_stale" => "Заказ сохранён. Подробности ещё обновляются; повторите загрузку.",
            "invalid_money" or "amount_too_large" =>
                "Введите сумму больше нуля, не более двух знаков после запятой.",
            "total_below_paid_amount" => "Итог меньше уже оплаченной суммы.",
            "service_read_only" => "Доступен только просмотр. Запись сейчас закрыта.",
            "forbidden" => "Для этого действия недостаточно прав.",
            "version_conflict" or "invalid_assignment_transition" =>
                "Назначение уже изменилось. Список обновлён — повторите действие.",
            "paid_salary_is_immutable" => "Начисление уже выплачено — назначение нельзя снять.",
            "invalid_service_types" => "Выберите от одного до пяти видов работ.",
            "phone_permission_required" =>
                "Файлы заказа недоступны для этой учётной записи.",
            "open_failed" => "Файл сохранён, но не найдено приложение для открытия.",
            "response_too_large" => "Файл слишком большой для открытия.",
            _ => "Не удалось выполнить операцию. Обновите заказ и проверьте статус команды.",
        }
        : "Не удалось загрузить заказ. Проверьте подключение и повторите.";
    /// <summary>
    /// A section heading with extra top padding so it separates from the card above.
    /// </summary>
    Border SectionTitle(string text) => new() { Padding = new Thickness(2, 10, 2, 0), Child = new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brush("PrimaryBrush") } };
    /// <summary>
    /// The white rounded card with a border that holds a section's content.
    /// </summary>
    Border Card(UIElement content) => new()
    {
        Background = White, BorderBrush = Brush("BorderBrush"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10), Child = content,
    };
}
