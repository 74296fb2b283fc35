/*
 * Builds the order workspace page in code: a product card, the carts and checkout list, order
 * details, and amendment views, all stacked as controls in `rows` beneath the shared `status`
 * text. `Load` is the entry point. It runs `LoadCore` through
 * `CoreCheckoutPageTransitions.ReloadAsync`; `LoadCore` cancels the previous load, starts a new
 * `generation` number and dispatches on `route.Mode`. Every async step then calls `Guard` with
 * that number, so work from a superseded load or an inactive page ends as a silent cancellation
 * instead of touching the controls. Server and client failures are turned into user text by
 * `Message`.
 */
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain;
using FuneralCRM.Persistence.CoreApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class CoreOrderPage : Page
{
    /// <summary>
    /// Any `CoreApiException` code starting with "invalid_checkout_field:" is caught by the first
    /// test, so such codes never reach the switch. For example, "invalid_checkout_field:clientName"
    /// gives the generic form message. Other codes map to specific texts, and unknown codes fall to
    /// the generic refresh text. Any other exception type, such as a transport failure, gets the
    /// connection message.
    /// </summary>
    private static string Message(Exception e) => e is CoreApiException c && c.Code.StartsWith("invalid_checkout_field:") ? "Проверьте заполненные поля формы."
        : e is CoreApiException f ? f.Code switch
        {
            "amendment_rebind_required" => "Проверьте актуальность заказа перед отправкой изменений.",
            "amendment_base_changed" => "Версия заказа изменилась. Загрузите её заново и проверьте изменения; копия вашего черновика сохранится.",
            "catalog_version_conflict" or "size_selection_unavailable" or "size_option_version_conflict" => "Товар или размер изменились. Выберите доступный вариант заново; цена не будет обновлена автоматически.",
            "total_below_paid_amount" => "Итог меньше уже оплаченной суммы. Измените позиции; платёж остаётся сохранённым.",
            "directory_phone_unavailable" => "В записи нет доступного полного номера. Выберите другую запись или заполните заказ вручную.",
            "invalid_dates" or "invalid_date" => "Проверьте даты и время в форме.",
            "order_readback_stale" => "Заказ сохранён. Подробности ещё обновляются; повторите загрузку.",
            "invalid_phone" => "Введите телефон в международном формате, например +375291234567.",
            "invalid_quantity" => "Введите положительное количество, не более трёх знаков после запятой.",
            "invalid_draft" or "invalid_money" or "amount_too_large" => "Проверьте имя, количество позиций и суммы. Изменения не приняты.",
            "service_read_only" => "Доступен только просмотр. Запись сейчас закрыта.",
            "draft_conflict" => "Корзина изменилась. Загрузите её заново перед редактированием.",
            "order_intent_unresolved" or "draft_frozen" => "Для этой корзины уже сохранена команда. Сначала проверьте её статус.",
            "forbidden" => "Для этого действия недостаточно прав.",
            _ => "Не удалось завершить операцию. Обновите данные или проверьте статус сохранённой команды."
        } : "Не удалось завершить операцию. Проверьте подключение и статус сохранённой команды.";
    /// <summary>
    /// Used before and after every awaited step of a load. A thrown `OperationCanceledException` is
    /// swallowed by `LoadCore`, so a stale load simply stops.
    /// </summary>
    private async Task Guard(long version, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A load is stale once the page is inactive or a newer `LoadCore` has bumped `generation`.
        // Without a route there is nothing to render.
        if (!active || version != generation || route is null) throw new OperationCanceledException();
        // `Context` is captured before the await, so the snapshot is checked against the context
        // this load started with.
        var context = Context;
        var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
        // The page can be left or reloaded while the snapshot is awaited, so the staleness test is
        // repeated before validating.
        if (!active || version != generation) throw new OperationCanceledException();
        context.Validate(snapshot);
    }

    /// <summary>
    /// Blocks input on `rows` while reloading. The predicate tells `ReloadAsync` whether this call
    /// is still the current load for the same checkout buffer.
    /// </summary>
    private async Task Load()
    {
        var captured = checkoutBuffer;
        var before = generation;
        rows.IsHitTestVisible = false;
        try
        {
            await CoreCheckoutPageTransitions.ReloadAsync(
                captured,
                () => active && before == generation && ReferenceEquals(captured, checkoutBuffer),
                LoadCore);
        }
        catch (Exception error)
        {
            // `LoadCore` catches its own exceptions and bumps `generation`, so this message only
            // appears for failures raised before a new generation starts.
            if (active && before == generation) status.Text = "Черновик не сохранён. " + Message(error);
        }
        finally
        {
            // Input is re-enabled only while the page is active; a page that has been left stays
            // locked.
            if (active) rows.IsHitTestVisible = true;
        }
    }

    private async Task LoadCore()
    {
        // Cancels and disposes the previous load's token source, so its pending awaits end in
        // cancellation before the new load starts.
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        // Any earlier load still holding the old number fails its next `Guard`.
        var version = ++generation;
        // Checkout state from the previous view is dropped, so the new view cannot act on a stale
        // buffer, capture or form.
        checkoutBuffer = null;
        checkoutCapture = null;
        checkoutForm = null;
        rows.Children.Clear();
        // `status` is re-added after clearing, so status and error text always stays at the top.
        rows.Children.Add(status);
        status.Text = "Загрузка…";
        try
        {
            await Guard(version, ct);
            switch (route!.Mode)
            {
                case "product": await Product(version, ct); break;
                case "order": await Order(version, ct); break;
                case "amendment": await Amendment(version, ct); break;
                // Both "amendments" and "amendment-copy" show the stored amendment copies. Any
                // unrecognised mode falls through to the carts view.
                case "amendments":
                case "amendment-copy": await AmendmentCopies(version, ct); break;
                default: await Carts(version, ct); break;
            }
            // A second `Guard` after rendering keeps a load that became stale during the last
            // await from clearing the status text.
            await Guard(version, ct);
            status.Text = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // An error from a superseded load is ignored. Otherwise the view is replaced by the
            // message plus retry and saved-changes buttons.
            if (!active || version != generation) return;
            rows.Children.Clear(); rows.Children.Add(status); status.Text = Message(error);
            Button("Повторить загрузку", Load);
            Button("Сохранённые изменения", () => { Open("amendments"); return Task.CompletedTask; });
        }
    }

    private void Open(string mode, string? id = null)
    {
        // When a handler is subscribed to `OrderDetailsRequested`, opening an order is delegated
        // to it instead of navigating. Every other mode navigates a new page with the same
        // `Context`.
        if (active && mode == "order" && id is not null && OrderDetailsRequested is { } open) { open(id); return; }
        if (active) Frame.Navigate(typeof(CoreOrderPage), new CoreOrderNavigation(Context, mode, null, id));
    }

    private async Task Product(long version, CancellationToken ct)
    {
        var catalog = await Services.Catalog.RefreshAsync(Context, ct);
        await Guard(version, ct);
        // `LocalId!.Value` requires the route to carry a local product id; a missing one throws,
        // and `LoadCore` shows the error.
        var detail = catalog.ProductDetails(route!.LocalId!.Value);
        Text(detail.Product.Name, 26);
        if (detail.Product.Description is not null) Text(detail.Product.Description);
        Text("Базовая цена: " + Money.Format(detail.Product.UnitPriceCents));
        if (detail.Inventory is { } stock) Text(stock.Tracked ? $"Остаток: {stock.Quantity}" : "Без складского учёта");
        var sizes = new ComboBox { Header = "Размер", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Index 0 is a "no size" entry without a `Tag`. Each option across all size groups carries
        // its option object in `Tag`, and an extra price appears in the label only when it is set.
        sizes.Items.Add(new ComboBoxItem { Content = "Без размера" });
        foreach (var group in detail.SizeGroups)
            foreach (var value in group.Options)
                sizes.Items.Add(new ComboBoxItem { Content = group.Group.Name + ": " + value.Name + (value.ExtraPriceCents is null ? "" : " (+" + Money.Format(value.ExtraPriceCents.Value) + ")"), Tag = value });
        sizes.SelectedIndex = 0; rows.Children.Add(sizes);
        var quantity = new TextBox { Header = "Количество", Text = "1" }; rows.Children.Add(quantity);
        var note = new TextBox { Header = "Примечание" }; rows.Children.Add(note);
        Text("Цена предварительная. Итог и доступность размера подтверждает сервер при оформлении.");
        // The controls themselves are passed, so quantity, size and note are read when the button
        // is clicked, not when the card is built.
        Button("Добавить в корзину", () => AddLineAsync(detail, quantity, sizes, note, ct, version), CanWrite);
    }

    private async Task Carts(long version, CancellationToken ct)
    {
        var drafts = await Services.Journal.ListDraftsAsync(Scope, ct);
        var intents = await Services.Journal.ListAsync(Scope, ct);
        await Guard(version, ct);
        Text("Корзины и оформление заказов", 26);
        var requested = route!.ServerId;
        // Without a requested server id, the first unfrozen draft is edited. With one, the draft
        // with that `OrderId` is chosen, and `SingleOrDefault` throws if two drafts share it.
        var draft = requested is null ? drafts.FirstOrDefault(d => d.FrozenCommandId is null)
            : drafts.SingleOrDefault(d => d.OrderId == requested);
        // Unfrozen drafts are always listed. A frozen draft is listed only when its scope has no
        // unfrozen draft for another order. For example, frozen A and unfrozen B in one scope list
        // only B. The label prefix is "cart" when unfrozen, "order placed" when a matching intent
        // completed the frozen command, and "checkout" otherwise.
        foreach (var saved in drafts.Where(d => d.FrozenCommandId is null || !drafts.Any(candidate => candidate.FrozenCommandId is null && candidate.Scope == d.Scope && candidate.OrderId != d.OrderId)))
            Button((saved.FrozenCommandId is null ? "Корзина: " : intents.Any(i => IsFrozenCommandCompleted(i, saved)) ? "Заказ оформлен: " : "Оформление: ") + (saved.EffectiveForm().Fields.GetValueOrDefault(CoreCheckoutKey.ClientName)?.Text ?? "Без имени"), async () => { if (saved.FrozenCommandId is null) await OpenCartAsync(saved); else Open("order", saved.OrderId); });
        if (draft is null) Text("Добавьте товар из каталога.");
        else
        {
            // A draft frozen by a checkout command is read-only even for users with write access.
            var editable = CanWrite && draft.FrozenCommandId is null;
            CheckoutFields(draft, editable, version, ct);
            var fields = new List<(CoreDraftLine Line, TextBox Quantity, TextBox Note, CheckBox Remove)>();
            foreach (var line in draft.Lines)
            {
                Text(line.Name + (line.SizeName is null ? "" : " — " + line.SizeName) + " · " + Money.Format(line.UnitPriceCents));
                var q = new TextBox { Header = "Количество", Text = line.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture), IsEnabled = editable };
                var n = new TextBox { Header = "Примечание", Text = line.Note ?? "", IsEnabled = editable };
                var remove = new CheckBox { Content = "Удалить позицию", IsEnabled = editable };
                rows.Children.Add(q); rows.Children.Add(n); rows.Children.Add(remove);
                fields.Add((line, q, n, remove));
            }
            // Each line is rounded to whole cents before summing, so the preview can differ from
            // the server total. For example, 1999 cents × 1.5 = 2998.5 → 2999.
            Text("Предварительно: " + Money.Format(draft.Lines.Sum(l => (long)decimal.Round(l.UnitPriceCents * l.Quantity, 0, MidpointRounding.AwayFromZero))));
            Button("Сохранить изменения", () => SaveAllAsync(draft, fields, version, ct), editable);
            Button("Оформить заказ", () => CheckoutAsync(draft, fields, version, ct), editable && draft.Lines.Count > 0);
            // The status texts are checked in priority order: completed, rejected, cancelled, then
            // not yet confirmed.
            if (draft.FrozenCommandId is not null)
            {
                Text(intents.Any(i => IsFrozenCommandCompleted(i, draft!)) ? "Заказ оформлен. Данные корзины сохранены."
                    : intents.Any(i => i.CommandId == draft!.FrozenCommandId && i.State == CoreIntentState.Rejected) ? "Оформление отклонено. Можно создать исправленную корзину."
                    : intents.Any(i => i.CommandId == draft!.FrozenCommandId && i.State == CoreIntentState.Cancelled) ? "Попытка прекращена. Можно создать исправленную корзину."
                    : "Оформление ещё не подтверждено. Сначала проверьте результат.");
                // A corrected cart can be created only after the frozen command was rejected or
                // cancelled.
                if (intents.Any(i => i.CommandId == draft!.FrozenCommandId && i.State is CoreIntentState.Rejected or CoreIntentState.Cancelled)) Button("Создать исправленную корзину", () => SaveCheckoutAsync(draft!, version, ct), CanWrite);
                Button("Открыть заказ", () => { Open("order", draft!.OrderId); return Task.CompletedTask; });
            }
        }
        // Every unresolved intent in the scope is listed, not only the one for the shown draft.
        foreach (var intent in intents.Where(i => i.Unresolved)) ShowIntent(intent, version, ct);
    }
    private void ShowIntent(CoreOrderIntent intent, long version, CancellationToken ct, Func<CoreOrderIntent, Task>? completed = null)
    {
        // Conversion intents are named first. A "/checkout" path with a positive `BaseVersion`
        // counts as an amendment. Paths matching none of the suffixes are labelled as completion.
        var name = intent.IsConvert ? "Оформление заказа из заявки" : intent.Path.EndsWith("/checkout") ? intent.BaseVersion > 0 ? "Изменение заказа" : "Оформление заказа" : intent.Path.EndsWith("/payments") ? "Платёж" : intent.Path.EndsWith("/confirm") ? "Подтверждение заказа" : "Завершение заказа";
        // States without an explicit case, such as `Rejected`, read as "rejected".
        var state = intent.State switch { CoreIntentState.Pending => "ожидает отправки", CoreIntentState.Unknown => "результат пока неизвестен", CoreIntentState.Conflict => "конфликт версии", CoreIntentState.Confirmed => "подтверждена", CoreIntentState.CancelRequested => "ожидается прекращение попытки", CoreIntentState.Cancelled => "попытка прекращена", _ => "отклонена" };
        Text(name + ": " + state);
        // Sending a `Pending` intent needs write access, while a status check is always offered.
        // With a `completed` callback, the stored command is executed with `false` and the
        // resulting intent is passed on; without one, the button only opens the order.
        Button(intent.State == CoreIntentState.Pending ? "Продолжить отправку" : "Проверить статус", async () => { if (completed is not null) await completed(await Services.Commands.ExecuteAsync(Context, intent.CommandId, false, ct)); else Open("order", intent.OrderId); }, intent.State != CoreIntentState.Pending || CanWrite);
        // A resubmit sends the same stored command again.
        if (intent.State == CoreIntentState.Unknown) Button("Повторить отправку без изменений", async () => { await Services.Commands.ExecuteAsync(Context, intent.CommandId, true, ct); await Load(); }, CanWrite);
        // Cancelling is offered for every non-conversion intent without a `CanWrite` condition,
        // and the page reloads afterwards.
        if (!intent.IsConvert) Button(intent.State == CoreIntentState.CancelRequested ? "Повторить запрос прекращения" : "Прекратить попытку", async () => { await Services.Commands.CancelAsync(Context, intent.CommandId, ct); await Load(); });
        if (intent.State == CoreIntentState.Conflict) Text("Данные на сервере изменились. Отправленные данные сохранены; сначала нужно разрешить расхождение.");
    }

    private async Task Order(long version, CancellationToken ct)
    {
        // A server id from the route is used directly. Otherwise the local order id is resolved
        // through `Services.Ids`.
        var orderId = route!.ServerId ?? await Services.Ids.ResolveAsync(Scope,"orders",route.LocalId!.Value,ct);
        var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);Context.Validate(snapshot);
        Button("Сохранённые изменения", () => { Open("amendments"); return Task.CompletedTask; });
        var amendments = await Services.Amendments.DiscoverAsync(Context, ct);
        await Guard(version, ct);
        // `SingleOrDefault` throws when two stored amendments target this order.
        var amendment = amendments.SingleOrDefault(s => s.View.Original.OrderId == orderId);
        if (amendment is not null) Button("Продолжить изменения заказа", () => { Open("amendment", orderId); return Task.CompletedTask; });
        var intents = await Services.Journal.ListAsync(Scope, ct);
        // The minimum acknowledged version is derived from the journal, so a read returning an
        // older version than a confirmed command fails `RequireAcknowledgedVersion`.
        var floor = CoreCheckoutReadbackFloor.Minimum(Scope, orderId, intents);
        CoreOrderDetailsSnapshot details;
        // Cancellation is rethrown, so only real read failures reach the fallback view.
        try { details = await Services.Details.ReadAsync(snapshot, orderId, ct); details.RequireAcknowledgedVersion(orderId, floor); }
        catch (OperationCanceledException) { throw; }
        catch
        {
            await Guard(version, ct);
            // The "order saved" wording is used when the floor is above 1 or a confirmed intent
            // exists for this order. Unresolved intents are still listed before returning.
            Text(floor > 1 || intents.Any(p => p.OrderId == orderId && p.State == CoreIntentState.Confirmed) ? "Заказ сохранён. Подробности загрузить не удалось." : "Подробности заказа загрузить не удалось.");
            Button("Повторить загрузку", Load);foreach (var unresolved in intents.Where(p=>p.OrderId==orderId&&p.Unresolved)) ShowIntent(unresolved,version,ct);return;
        }
        await Guard(version, ct);
        Text(CoreOrderNumber.Human(details.Order), 26); Text(details.Order.Text("clientName") ?? "Клиент"); Text("Статус: " + details.Order.Text("status"));
        CheckoutReadback(details.Checkout);
        foreach (var line in details.Items) Text(line.Name + (line.SizeSelection is null ? "" : " — " + line.SizeSelection.Name) + $" · {line.Quantity} × " + Money.Format(line.UnitPriceCents) + " = " + Money.Format(line.LineTotalCents));
        // Totals and paid amounts are shown only with the `canSeeFinancials` permission.
        if (Context.Permissions.Contains("canSeeFinancials"))
        {
            if (details.Order.Cents("totalPrice") is { } total) Text("Итого: " + Money.Format(total));
            if (details.Payments is { } pay) Text("Оплачено: " + Money.Format(pay.PaidAmountCents));
        }
        var unresolvedOperations = intents.Where(i => i.OrderId == orderId && i.Unresolved).ToArray();
        foreach (var operation in unresolvedOperations) ShowIntent(operation, version, ct);
        Button(amendment is null ? "Изменить заказ" : "Продолжить изменения", () => { Open("amendment", orderId); return Task.CompletedTask; }, CanWrite || amendment is not null);
        if (amendment is not null) Text("Сначала завершите или отложите черновик изменений, чтобы подтвердить заказ или принять платёж.");
        // Confirm, payment and complete need write access, no unresolved intents for this order
        // and no open amendment draft.
        var operationsComplete = CanWrite && unresolvedOperations.Length == 0 && amendment is null;
        var status = details.Order.Text("status");
        // Each command carries the order version read for this view. Confirm is offered only in
        // status NEW, and complete only in CONFIRMED.
        Button("Подтвердить", () => Command(orderId, "confirm", details.Order.Version, null, version, ct), operationsComplete && status == "NEW");
        if (Context.Permissions.Contains("canSeeFinancials"))
        {
            var payment = new TextBox { Header = "Сумма наличного платежа, руб.", IsEnabled = operationsComplete };
            rows.Children.Add(payment);
            // The payment text is parsed at click time, so a bad amount fails only when the button
            // is pressed.
            Button("Принять наличный платёж", () => Command(orderId, "payments", details.Order.Version, ParseMoney(payment.Text), version, ct), operationsComplete);
        }
        Button("Завершить", () => Command(orderId, "complete", details.Order.Version, null, version, ct), operationsComplete && status == "CONFIRMED");
    }
    /// <summary>
    /// A comma is replaced by a dot, so "1,5" parses as 1.5. `AllowDecimalPoint` alone rejects
    /// signs, spaces and group separators, so "-1" becomes `invalid_quantity`. The parsed value
    /// then goes to `CoreQuantity.Normalize` with `false` and a 1000000 limit.
    /// </summary>
    private static decimal ParseQuantity(string text) => !decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var quantity) ? throw new CoreApiException("invalid_quantity") : CoreQuantity.Normalize(quantity, false, 1000000m);
}
