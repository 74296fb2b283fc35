/*
 * Builds two views of a WinUI order page: an order screen with payment and status actions and a
 * list of operation intents, and an amendment editor for the order's contents. It also runs server
 * commands for those intents: prepare, execute, reconcile and cancel. Each async step is wrapped
 * in Guard(version, ct), so work started for one page generation stops once the page moves on.
 * Command results go through ReconcileAsync, which passes them to a callback or reloads the page.
 * The amendment editor links a draft buffer, a checkout composition and a content-tree buffer
 * through the shared fields checkoutBuffer, checkoutForm, amendmentView and treeBuffer, and lets
 * them write only while IsCurrent holds.
 */
namespace FuneralCRM.WinUI;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class CoreOrderPage {
    /// <summary>
    /// Checks the generation before and after the action. The catch filter swallows
    /// OperationCanceledException only when the page is inactive, ct is cancelled, or generation no
    /// longer equals version; any other cancellation still propagates to the caller.
    /// </summary>
    private async Task GuardMutation(long version, CancellationToken ct, Func<Task> action) {
        await Guard(version, ct);
        try {
            await action();
            await Guard(version, ct);
        } catch (OperationCanceledException) when (!active || ct.IsCancellationRequested || generation != version) {
        }
    }

    /// <summary>
    /// Differs from Reconcile only in passing false instead of true as the third argument of
    /// ExecuteAsync. The result is applied only if the Guard after the call passes.
    /// </summary>
    private async Task LoadExecution(CoreOrderIntent intent, long version, CancellationToken ct, Func<CoreOrderIntent, Task>? completed) {
        var result = await Services.Commands.ExecuteAsync(Context, intent.CommandId, false, ct);
        await Guard(version, ct);
        await ReconcileAsync(result, completed);
    }

    private async Task Reconcile(CoreOrderIntent intent, long version, CancellationToken ct, Func<CoreOrderIntent, Task>? completed) {
        var result = await Services.Commands.ExecuteAsync(Context, intent.CommandId, true, ct);
        await Guard(version, ct);
        await ReconcileAsync(result, completed);
    }

    /// <summary>
    /// The default button is Close, so pressing Enter backs out. Any answer other than Primary
    /// returns before CancelAsync, and nothing is sent to the server.
    /// </summary>
    private async Task Abort(CoreOrderIntent intent, long version, CancellationToken ct, Func<CoreOrderIntent, Task>? completed) {
        var dialog = new ContentDialog { Title = "Прекратить попытку?" };
        dialog.Content = "Если операция уже сохранена на сервере, она останется сохранённой. Это не отменяет платёж или изменения заказа.";
        dialog.PrimaryButtonText = "Прекратить попытку";
        dialog.CloseButtonText = "Назад";
        dialog.DefaultButton = ContentDialogButton.Close;
        dialog.XamlRoot = XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The dialog can stay open for a long time, so the generation is checked again before
        // CancelAsync.
        await Guard(version, ct);
        var aborted = await Services.Commands.CancelAsync(Context, intent.CommandId, ct);
        await Guard(version, ct);
        await ReconcileAsync(aborted, completed);
    }

    /// <summary>
    /// With no callback the whole page reloads. Abort passes null, and the Render buttons pass a
    /// callback that also just reloads, so the returned intent is never read here.
    /// </summary>
    private async Task ReconcileAsync(CoreOrderIntent result, Func<CoreOrderIntent, Task>? completed = null) {
        if (completed is not null)
            await completed(result);
        else
            await Load();
    }

    /// <summary>
    /// Builds the header, the amount box and the action buttons, then fills the intent list through
    /// Render. Render runs twice: first with the intents already held, then again after a fresh
    /// fetch.
    /// </summary>
    private void BuildPayments(string orderId, CoreOrderDetailsSnapshot details, long version, CancellationToken ct) {
        Task Back() { Open("amendments", null); return Task.CompletedTask; }
        Task OpenAmendment() { Open("amendment", orderId); return Task.CompletedTask; }
        Root.Children.Add(Header("Заказ " + orderId, Back));
        // Rejects any non-empty text with a character other than an ASCII digit, '.' or ','. For
        // example, "12,50" is allowed and "12a" is refused. Empty text is allowed, so the box can
        // be cleared; ParseMoney converts the text later.
        var pane = Panel(); Send(Root, pane); var payment = TextBox("Сумма"); payment.BeforeTextChanging += (_, e) => e.Cancel = e.NewText is { Length: > 0 } n && !n.All(c => char.IsAsciiDigit(c) || c=='.' || c==',');
        var list = new StackPanel { Spacing = 8 }; Root.Children.Add(list);
        // Each call makes a fresh GUID and uses it as the command id for both PrepareAsync and
        // ExecuteAsync, so every click is a separate command. When an amount is given, the body
        // also carries a second GUID as clientOperationId and the "CASH" tender code. The order
        // version sent is details.Order.Version from when this view was built.
        async Task Submit(string operation, decimal? amount = null) {
            string idempotency = Guid.NewGuid().ToString();
            byte[] request = amount is { } money ? JsonSerializer.SerializeToUtf8Bytes(new { orderId = idempotency, version = details.Order.Version, clientOperationId = Guid.NewGuid().ToString(), amount=money, tenderCode="CASH" }) : JsonSerializer.SerializeToUtf8Bytes(new { orderId = idempotency, version = details.Order.Version });
            await Services.Commands.PrepareAsync(Context, orderId, idempotency, operation, request, ct);
            await Guard(version, ct);
            await Services.Commands.ExecuteAsync(Context, idempotency, false, ct);
            await Guard(version, ct); await Load();
        }
        // Confirm and complete swallow only the stale-page cancellations that GuardMutation also
        // ignores.
        var confirm = new Button { Content = "Подтвердить заказ" }; confirm.Click += async (_,_) => { try { await Submit("confirm"); } catch (OperationCanceledException) when (!active || ct.IsCancellationRequested || generation != version) { } };
        var complete = new Button { Content = "Завершить заказ" }; complete.Click += async (_,_) => { try { await Submit("complete"); } catch (OperationCanceledException) when (!active || ct.IsCancellationRequested || generation != version) { } };
        var amend = new Button { Content = "Изменить заказ" }; amend.Click += async (_,_) => await OpenAmendment();
        Send(pane, confirm, complete, amend);
        var money = new Button { Content = "Внести предоплату" }; money.Click += async (_,_) => await Submit("payments", ParseMoney(payment.Text)); Send(pane, payment, money);
        // Returns at once when the page is stale, so a late second Render never touches a list
        // from a replaced view. The id comparison builds a Guid from orderId, so orderId must
        // parse as a Guid here.
        void Render() { if(!active || generation != version || ct.IsCancellationRequested) return; list.Children.Clear(); foreach (var intent in intents) { var row = new StackPanel { Spacing = 6 }; row.Children.Add(new TextBlock { Text = IntentText(intent) + (intent.Id == new Guid(orderId) ? " · создан на сервере из v" + intent.BaseOrderVersion : " · "+intent.State.ToString()), TextWrapping=TextWrapping.WrapWholeWords });
        // Picks the note shown for a payment intent from its post-finalizer action. The note lists
        // versions counted from BaseOrderVersion when that action is not None; otherwise it shows
        // the Reverse text or the default text.
        var post = IntentRules.AllowedPostFinalizerAction(intent); var rec = intent.Kind == CoreIntentKind.Payment && post != CoreIntentAction.None ? "После сохранения в Telegram-центр движения будут созданы от v"+intent.BaseOrderVersion+", v"+(intent.BaseOrderVersion+1)+", v"+(intent.BaseOrderVersion+1035)+"." : (post == CoreIntentAction.Reverse ? "Сторно: компенсирующий платёж, не удаление." : "Отдельные ордера не представлены отдельным подтверждением.");
        // For any non-payment intent this note replaces whatever was chosen above.
        if (intent.Kind != CoreIntentKind.Payment) rec = "Будет выполнена подтвержденная проверочная операция v"+intent.BaseOrderVersion+". Отдельные ордера не создаются.";
        // The continue or reconcile button appears only for intents that are not Stale, Aborted or
        // Completed and whose strategy is not Rejected. The click calls CommandAction again
        // instead of reusing the choice made for the label.
        if (intent.State is not CoreIntentState.Stale and not CoreIntentState.Aborted and not CoreIntentState.Completed && intent.Strategy != CoreIntentStrategy.Rejected) { row.Children.Add(new TextBlock { Text = rec, TextWrapping=TextWrapping.WrapWholeWords }); var transition = new Button { Content = IntentRules.CommandAction(intent)==CoreIntentAction.Reconcile?"Выполнить сверку":"Продолжить операцию" }; transition.Click += async (_, _) => { if (IntentRules.CommandAction(intent) == CoreIntentAction.Reconcile) await Reconcile(intent, version, ct, p => Load()); else await LoadExecution(intent, version, ct, p => Load()); }; row.Children.Add(transition); }
        // Uses the same state filter, but AbortTerminal decides instead of the Rejected strategy.
        // Null is passed as the callback, so a finished abort reloads the whole page.
        if (intent.State is not CoreIntentState.Stale and not CoreIntentState.Aborted and not CoreIntentState.Completed && !IntentRules.AbortTerminal(intent)) row.Children.Add(new Button { Content = "Прекратить попытку", Command = new RelayCommand(async () => await Abort(intent, version, ct, null)) });
        list.Children.Add(row);
        // The status lookup starts without being awaited, and each Render call starts it again for
        // every unresolved intent.
        if (intent.Unresolved) _ = LoadIntentStatus(intent);
        } if (intents.Count == 0) list.Children.Add( new TextBlock { Text = "Попыток операций нет."}); }
        // The first Render shows the cached intents right away. The fetch then replaces the
        // intents field and a second Render redraws the list.
        _ = GuardedReplace(version, async () => {Render(); intents = await Services.Commands.GetAsync(Context, orderId, ct); Render(); });
    }

    private void BuildAmendment(long version, CancellationToken ct) {
        // IsCurrent compares stop with this captured reference, so replacing stop makes every
        // closure below stale.
        var pageStop = stop;
        var buffer = amendmentBuffer!;
        buffer.BindEpoch(version);
        var context = Context;
        var orderId = context.RouteParameter;
        // The editor is editable only for the statuses "Новый" and "Подтвержден"; when details is
        // null, editable is false.
        bool editable = details?.Order.Status is "Новый" or "Подтвержден";
        var linesPanel = new StackPanel { Spacing = 8 };
        CoreAmendmentPresentation? entry = null;
        // Called by the checkout composition. It stores the form in the page field and captures it
        // together with the current amendment lines.
        void CaptureFormBeforePendingCreated(CoreCheckoutRawForm form) {
            checkoutForm = form;
            buffer.Capture(new CoreAmendmentEditCapture(form, amendmentView!.Lines));
        }
        // This JSON snapshot of amendmentView is taken before any edit is made, and Save later
        // passes it to Request unchanged.
        string frozen = System.Text.Json.JsonSerializer.Serialize(amendmentView);
        // Searches with the trimmed text, but applies the results only if the box still holds that
        // text. For example, if the reply for "ab" arrives after the user has typed "abc", it is
        // dropped.
        async Task<CoreCatalogDetailsSnapshot> Catalog(Func<string?, CancellationToken, Task<CoreCatalogDetailsSnapshot>> search) {
            string text = selector.Text.Trim();
            var snapshot = await search(text, ct);
            await Guard(version, ct);
            if (selector.Text.Trim() == text)
                selector.ItemsSource = snapshot.Items.Select(i => $"{i.Name} · {i.UnitPrice:N2} · доступно {i.Available:0.###}").ToArray();
            return snapshot;
        }
        bool IsCurrent() => active && generation == version && ReferenceEquals(stop, pageStop) && !ct.IsCancellationRequested && ReferenceEquals(checkoutBuffer, buffer);
        // The exception argument is ignored. The message is posted to the UI thread and shown only
        // if the view is still current when it runs.
        void SafeStatus(Exception exception) => DispatcherQueue.TryEnqueue(() => { if (IsCurrent()) status.Text = "Черновик не сохранён. Нажмите «Сохранить черновик» для повтора."; });
        // A save that finishes while newer edits are still dirty does not report "saved".
        void SafeSaved() => DispatcherQueue.TryEnqueue(() => { if (IsCurrent() && !buffer.IsDirty) status.Text = "Черновик сохранён."; });
        // Edits are dropped when the view is read-only or stale. Otherwise the new lines replace
        // those in amendmentView and go to the draft buffer with the current form.
        void OnLinesChanged(ImmutableArray<CoreAmendmentLineEdit> lines) {
            if (!editable || !IsCurrent()) return;
            amendmentView = amendmentView! with { Lines = lines };
            buffer.Capture(new CoreAmendmentEditCapture(checkoutForm, lines));
            status.Text = "Изменения сохраняются в черновик.";
        }
        Task Back() { Open("amendments", null); return Task.CompletedTask; }
        _ = GuardedReplace(version, async () => Root.Children.Add(new StackPanel { Spacing = 8, Children = { Header("Изменение заказа", Back),
            new TextBlock { Text = $"Основание: заказ {orderId} · представление версии {amendmentView!.BasisVersion}. Разбор выполняет только сервер.", TextWrapping=Microsoft.UI.Xaml.TextWrapping.WrapWholeWords },
            new HyperlinkButton { Content = $"Открыть заказ {orderId}", NavigateUri = new Uri(CoreOrderLinks.OrderUri(orderId)) } } }), ct);
        // A read-only order returns here, before the buffer events are subscribed and before any
        // details load.
        if (!editable) { Root.Children.Add(new TextBlock { Text = $"Заказ в статусе «{details!.Order.Status}». Изменения открыты для статусов «Новый» и «Подтвержден».", TextWrapping=Microsoft.UI.Xaml.TextWrapping.WrapWholeWords }); return; }
        buffer.SlipError += SafeStatus; buffer.Saved += SafeSaved;
                        buffer.BindSafety(version, pageStop);
        // If another buffer has taken over checkoutBuffer, this one unsubscribes its handlers and
        // is disposed. Otherwise it is re-bound to this generation and paused.
        void Keep() {
            if (!object.ReferenceEquals(checkoutBuffer, buffer)) {
                buffer.SlipError -= SafeStatus; buffer.Saved -= SafeSaved; buffer.Dispose();
                return;
            }
            buffer.BindSafety(version, pageStop);
            buffer.Pause();
        }
        // Removes the selector handlers first, because every caller adds them again after Load
        // returns; without this they would fire twice. The tree buffer cancels its revision work
        // and waits until idle before it is re-bound to this generation.
        async Task Load(CoreAmendmentPresentation p) {
            selector.SuggestionChosen -= Select; selector.TextChanged -= Text;
            entry = p; selector.Text = ""; linesPanel.Children.Add(new TextBlock { Text = p.View.Needs.UsesStoredBookingDate ? "Дата копируется из основания; при наличии компаний — выберите компанию." : "Выберите компанию, дату и время заказа; после этого выберите катафалк.", TextWrapping=Microsoft.UI.Xaml.TextWrapping.WrapWholeWords });
            var checkout = CheckoutComposition.Create(context, CaptureFormBeforePendingCreated, IsCurrent, ct, SafeStatus, SafeSaved);
            checkoutBuffer = checkout.Buffer; checkoutForm = checkoutBuffer.Form;
            buffer.Capture(new CoreAmendmentEditCapture(checkoutForm, amendmentView!.Lines));
            Render(linesPanel); Root.Children.Add(linesPanel); await checkout.Load(version, editable, 0, (_, _, _, _, _) => default);
            await Guard(version, ct);
            checkout.AttachChrome(Root, pageStop);
            var treeForBinding = amendmentTreeBuffer!;
            treeForBinding.CancelRevisionWork(); await treeForBinding.WaitIdle(); await Guard(version, ct);
            var treeAdmitter = treeForBinding.BindSafety(version, pageStop);
            void CaptureTreeSelection(IReadOnlyList<CoreContentTreeKey> keys) { if (treeAdmitter() == CoreContentTreeEditAdmission.CurrentLive && !checkoutBuffer!.IsPendingCreated && amendmentView is not null) treeForBinding.Capture(checkoutBuffer.Form, amendmentView, keys, false); }
            // Keeps only the stored offer keys whose ID and Kind still match a variation. For
            // example, if 3 keys are stored and 2 match, Repair runs with those 2; Repair is
            // skipped when nothing was dropped.
            CoreContentTreeKey[] selectedOffers = treeForBinding.Selections.SelectedOfferKeys.Where(k => p.View.Variations.Any(v => v.ID == k.ID && v.Kind == k.Kind)).ToArray();
            if (selectedOffers.Length != treeForBinding.Selections.SelectedOfferKeys.Count) treeForBinding.Repair(selectedOffers, default, default, default);
            // The catalog context uses the trimmed company id from the form when it is non-empty,
            // otherwise the order's company. The date comes from BookingDate and the time band
            // from BookingTime.
            var tree = AmendmentContentTreeComposition.Create(Services, context, orderId, entry.Kind, ct, treeForBinding, selectedOffers, () => default, () => default, SafeStatus, SafeSaved, new CoreCatalogOrderContext(null, checkoutForm.CompanyId?.Trim().Length > 0 ? checkoutForm.CompanyId.Trim() : details!.Order.CompanyId, DateOnly.FromDateTime(checkoutForm.BookingDate), TimeBand.FromUiTime(checkoutForm.BookingTime)));
            // The tree controls go into the last StackPanel child of Root, which is the lines
            // panel added just above.
            Root.Children.OfType<StackPanel>().Last().Children.Add(tree.Nodes);
            Root.Children.OfType<StackPanel>().Last().Children.Add(tree.SelectionPanel);
            treeBuffer = treeForBinding; await tree.Load(version, CaptureTreeSelection);
            await Guard(version, ct); Root.Children.Add(tree.Status);
        }
        void Render(Panel? panel=null) {
            if (panel is not null)
                    panel.Children.Clear();
            // The label word switches to "экземпляров" only when Kind is "variations".
            var p = entry!; string operation = p.View.Kind == "variations" ? "экземпляров" : "состава услуг";
            foreach (var o in p.View.Original.Orders) panel!.Children.Add(new TextBlock { Text = $"{o.Time}: {o.ClientName}; {o.Service}; {o.Quantity}; {o.Usedcar}; {o.Price} {o.Currency}", TextWrapping=Microsoft.UI.Xaml.TextWrapping.WrapWholeWords });
            foreach (var line in p.View.Lines) panel!.Children.Add(new HyperlinkButton { Content = $"Исходная строка #{line.LineId}: {line.Name}; {operation}: {line.Instances}. Показать строку в заказе заказчика", NavigateUri = new Uri(CoreOrderLinks.AmendmentUri(orderId, line.Openkey, (line.Idserv ?? ""))), CommandParameter = line.Openkey });
            var table = new BindingTable(Services.CoreProjector, context);
            table.Amendments(panel!, editable, OnLinesChanged);
            panel!.Children.Add(new TextBlock { Text="Поведение изменения", FontWeight=Microsoft.UI.Text.FontWeights.SemiBold });
            // A NavigateUri is set only for a rule text that contains "Открыть". The extra suffix
            // is added when the text contains "ограничения".
            foreach (string text in new[] { CoreOrderRules.VariationsAreRestricted, CoreOrderRules.Demolitions, CoreOrderRules.HallCheckClosure })
                panel.Children.Add(new HyperlinkButton { Content = text + (text.Contains("ограничения") ? " Открыть «Настоящий дом»" : ""), Tag=text, NavigateUri = text.Contains("Открыть") ? new Uri(CoreOrderLinks.TelegramHubUri(CoreOrderLinks.TelegramHall)) : null });
        }
        // The suggestion and text handlers both rerun the catalog search with the box's current
        // text.
        void Select(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args) => _ = Catalog((t,c)=>stateMachine.AmendmentCatalog(orderId, entry!.Kind, t, c));
        void Text(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => _ = Catalog((t,c)=>stateMachine.AmendmentCatalog(orderId, entry!.Kind, t, c));
        // Load runs before the selector and buttons are hooked up, so no handler can use entry
        // before it is set. Each button runs through GuardMutation.
        _ = GuardedReplace(version, () => stateMachine.AmendmentDetails(orderId, ct), async p => { await Load(p); selector.SuggestionChosen += Select; selector.TextChanged += Text; from.Click += async (_, _) => await GuardMutation(version, ct, Save); commit.Click += async (_, _) => await GuardMutation(version, ct, Commit); withdraw.Click += async (_, _) => await GuardMutation(version, ct, Withdraw);
            // Sends the order version, the form and a request built with frozen. On completion it
            // keeps the buffer and reloads the details, re-hooking only the selector; the buttons
            // stay hooked.
            async Task Save() { amendmentView!.ToResolved(); await stateMachine.SaveAmendment(stopRef, version, ct, new CoreAmendmentIntentSave(details!.Order.Version, checkoutForm, amendmentView.Request(orderId, entry!.Kind, frozen)), () => { Keep(); return GuardedReplace(version, ()=>stateMachine.AmendmentDetails(orderId,ct), async p => { await Load(p); selector.SuggestionChosen += Select; selector.TextChanged += Text; }); }); }
            // Prepares the commit with a fresh Guid and the original order's id and version,
            // basis, request and fingerprint. On completion it keeps the buffer and navigates to
            // the order.
            async Task Commit() { await stateMachine.Prepare(orderId, entry!.View.Commit.SketchKey!, entry.Kind, Guid.NewGuid(), new CorePrepareAmendmentCommand(entry.View.Original.OrderId, entry.View.Original.Order.Version, entry.View.Basis, entry.View.Request, entry.View.CommitFingerprint), ct, () => GuardedReplace(version, ()=>stateMachine.AmendmentDetails(orderId,ct), _=> { Keep(); context.Navigator.Activate(new Uri(CoreOrderLinks.OrderUri(orderId))); return Task.CompletedTask; })); }
            // Withdraw keeps the buffer and returns to the amendments list without calling any
            // server command.
            Task Withdraw() { Keep(); Open("amendments", null); return Task.CompletedTask; } });
        // The selector and status are added last, after the header and the lines panel. root takes
        // Root's XamlRoot.
        Root.Children.Add(selector); Root.Children.Add(status); root.XamlRoot = Root.XamlRoot;
        status.Visibility = Microsoft.UI.Xaml.Visibility.Visible; root.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }
}
