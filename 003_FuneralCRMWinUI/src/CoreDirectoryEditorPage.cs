/*
 * Builds a directory record editor in code for clients, deceased and cemeteries, working from
 * local drafts and a journal of send attempts (intents). Navigating in starts a load that reads
 * drafts and intents, refreshes the directory snapshot, and then either lists saved changes (no
 * family in the route) or opens or creates a draft and renders its form. Form edits are saved as
 * draft revisions, frozen into commands and executed, and each outcome is passed back into a
 * reload. Clear and every load increment a shared generation counter and replace a cancellation
 * source, so older buttons, callbacks and awaits notice the mismatch through Guard and stop
 * quietly.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreDirectoryEditorPage : Page
{
    /// <summary>
    /// Holds all page content and is emptied on every load, which then re-adds status as its first
    /// child.
    /// </summary>
    readonly StackPanel rows = new() { Spacing = 12, Padding = new(24), MaxWidth = 850 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    CoreDirectoryNavigation? route;
    CancellationTokenSource? stop;
    /// <summary>
    /// Identifies the current rendering; Clear and LoadResult increment it, so work captured under
    /// an older value aborts.
    /// </summary>
    long generation;
    /// <summary>
    /// active is true between navigating in and out; busy stops a second button action from
    /// starting while one is still running.
    /// </summary>
    bool active, busy;
    /// <summary>
    /// Kept so OnSessionEnded can schedule Clear back onto the UI thread.
    /// </summary>
    readonly Microsoft.UI.Dispatching.DispatcherQueue uiQueue;
    App App => (App)Microsoft.UI.Xaml.Application.Current; CoreOrderWorkspace Services => App.CoreOrders;
    PresentationContext Context => route!.Context;
    CoreDataScope Scope => new(Context.UserId, Context.TenantId);
    bool Phone => CoreOrdersList.CanSeePhone(Context.ServerRole, Context.Permissions);
    /// <summary>
    /// The role pattern forms one is-test, so this reads as CanWrite and a role among the five
    /// listed.
    /// </summary>
    bool Writable => Context.Service.CanWrite && Context.ServerRole is "OWNER" or "ADMIN" or "MANAGER" or "AGENT" or "EMPLOYEE";
    public CoreDirectoryEditorPage()
    {
        InitializeComponent();
        uiQueue = DispatcherQueue;
        Content = new ScrollViewer { Content = rows };
        // Unloading also clears, which detaches the session handler even when no navigation-away
        // event arrives.
        Unloaded += (_, _) => Clear();
    }

    void OnSessionEnded()
    {
        // Reading the generation first means the queued Clear runs only if no load or clear
        // happened in between; the cancel happens at once, and ObjectDisposedException is ignored
        // because Clear may already have disposed the source.
        var version = Volatile.Read(ref generation);
        try { stop?.Cancel(); } catch (ObjectDisposedException) { }
        uiQueue.TryEnqueue(() => { if (version == generation) Clear(); });
    }

    void Clear()
    {
        // Pairs with the subscription in OnNavigatedTo, so repeated navigations never stack
        // handlers.
        App.CoreClient.Session.SessionEnded -= OnSessionEnded;
        // Incrementing the generation invalidates every button and pending await from the previous
        // rendering.
        active = false; generation++;
        stop?.Cancel(); stop?.Dispose(); stop = null; route = null; rows.Children.Clear();
        status.Text = ""; busy = false;
    }
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Clearing first resets a page instance that is navigated to again.
        Clear();
        // An unexpected parameter or a family without an editor leaves route null, so the page
        // stays empty and no load starts.
        route = e.Parameter is CoreDirectoryNavigation value &&
            CoreDirectoryRules.EditorAvailable(value.Family, debugBuild: false)
            ? value : null;
        active = true;
        App.CoreClient.Session.SessionEnded += OnSessionEnded;
        if (route is not null) _ = Load();
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e) { Clear(); base.OnNavigatedFrom(e); }
    void Text(string text) => rows.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

    /// <summary>
    /// Checks liveness both before and after awaiting the session snapshot, because the page can be
    /// cleared or reloaded during that await; a mismatch throws OperationCanceledException, which
    /// Button and LoadResult swallow without a message.
    /// </summary>
    async Task Guard(long version, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!active || version != generation) throw new OperationCanceledException();
        Context.Validate(await App.CoreClient.Session.SnapshotAsync(ct));
        if (!active || version != generation) throw new OperationCanceledException();
    }

    void Button(string label, Func<Task> action, bool enabled = true)
    {
        // Captured when the button is built, so a click after any reload or clear does nothing.
        var version = generation;
        var button = new Button { Content = label, IsEnabled = enabled };
        button.Click += async (_, _) =>
        {
            if (!active || version != generation || busy) return;
            // Disabling hit testing on the whole panel blocks every other control until the action
            // finishes.
            busy = true; rows.IsHitTestVisible = false;
            try { await action(); }
            catch (OperationCanceledException) { return; }
            catch (Exception x) { if (active && version == generation) status.Text = Error(x); }
            finally { if (active) { busy = false; rows.IsHitTestVisible = true; } }
        };
        rows.Children.Add(button);
    }
    /// <summary>
    /// Only CoreApiException codes get specific text; unknown codes, including invalid_coordinates,
    /// and every other exception fall back to generic messages.
    /// </summary>
    static string Error(Exception e) => e is CoreApiException x ? x.Code switch
    {
        "no_changes" => "Изменений для отправки нет.",
        "invalid_phone" => "Введите номер в международном формате, например +375291234567.",
        "invalid_dates" => "Проверьте даты: используйте дд.мм.гггг, дата смерти не может быть раньше рождения.",
        "phone_permission_required" => "Нет права изменять телефон. Можно проверить результат уже отправленной операции.",
        "service_read_only" => "Доступен только просмотр и проверка ранее отправленных изменений.",
        "draft_conflict" or "directory_base_mismatch" => "Данные изменились. Загрузите актуальную запись и проверьте изменения.",
        _ => "Не удалось завершить действие. Ввод сохранён, проверьте данные или результат отправки."
    } : "Не удалось завершить действие. Проверьте подключение и результат отправки.";
    async Task<bool> Confirm(string title, string message)
    {
        // The close button is the default, so Enter chooses "Назад"; only the primary button
        // confirms.
        var dialog = new ContentDialog { Title = title, Content = message, PrimaryButtonText = "Продолжить", CloseButtonText = "Назад", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
    void Open(string family, string id)
    { if (active) Frame.Navigate(typeof(CoreDirectoryEditorPage), new CoreDirectoryNavigation(Context, family, id)); }

    Task Load() => LoadResult(null);

    async Task LoadResult(CoreDirectoryIntent? result)
    {
        // Pre-incrementing invalidates the previous rendering before anything is awaited.
        var version = ++generation;
        stop?.Cancel(); stop?.Dispose(); stop = new(); var ct = stop.Token;
        rows.Children.Clear(); rows.Children.Add(status); status.Text = "Загрузка…";
        // A receipt is built only for applied or pending cemetery intents.
        CoreCemeteryOutcome? receipt = result?.Family == "cemeteries" &&
            result.State is CoreDirectoryIntentState.Applied or CoreDirectoryIntentState.Pending
            ? CoreCemeteryReceipt.Describe(result) : null;
        // For example, once a newly created cemetery is applied, the route takes the receipt's
        // entity id so the reload opens that record.
        if (receipt is { Pending: false } && route?.Family == "cemeteries")
            route = route with { EntityId = receipt.EntityId };
        try
        {
            var drafts = await Services.DirectoryJournal.ListDraftsAsync(Scope, ct);
            var intents = await Services.DirectoryJournal.ListAsync(Scope, ct);
            await Guard(version, ct);
            CoreDirectoriesSnapshot? snapshot = null; var refreshFailed = false;
            // A failed refresh is recorded instead of thrown, so saved drafts can still be shown;
            // cancellation still propagates.
            if (route.Family is not null)
                try { snapshot = await Services.Directories.RefreshAsync(Context, ct); }
                catch (OperationCanceledException) { throw; }
                catch { refreshFailed = true; }
            await Guard(version, ct);
            Button("К справочникам", () => { Frame.Navigate(typeof(CoreDirectoriesPage), Context); return Task.CompletedTask; });
            if (route.Family is null)
            {
                Text("Сохранённые изменения");
                foreach (var item in drafts)
                {
                    var projected = item.Project(Phone);
                    Button(projected.Form.Fields.GetValueOrDefault("fullName") ?? projected.Form.Fields.GetValueOrDefault("name") ?? "Новая запись",
                        () => { Open(item.Family, item.EntityId); return Task.CompletedTask; });
                }
                // Intents whose domain already has a draft are left out here, because that draft's
                // editor shows their recovery controls.
                foreach (var item in intents.Where(i => i.Unresolved && !drafts.Any(d => d.Domain == i.Domain))) Recovery(item, version, ct);
                if (drafts.Count == 0 && !intents.Any(i => i.Unresolved))
                    Text("Незавершённых изменений нет.");
            }
            else if (receipt is { Archived: true } or { HistoricalOnly: true })
            {
                status.Text = receipt.Message;
                return;
            }
            else
            {
            // SingleOrDefault throws if two drafts match, which ends in the general error handler.
            var draft = drafts.SingleOrDefault(d => d.Family == route.Family && d.EntityId == route.EntityId)?.Project(Phone);
            if (draft is null)
            {
                // With neither a draft nor a snapshot there is nothing to build a form from, so
                // only a retry is offered.
                if (snapshot is null)
                {
                    Text(result?.State == CoreDirectoryIntentState.Applied
                        ? "Изменение сохранено, список обновить не удалось."
                        : "Не удалось загрузить запись. Сохранённые изменения доступны отдельно.");
                    Button("Повторить загрузку", Load);
                    return;
                }
                else if (!Writable)
                {
                    Text("Редактирование сейчас недоступно."); status.Text = "";
                    return;
                }
                else
                {
                    // A CoreApiException while starting is treated as the record being unavailable
                    // or archived.
                    try { draft = CoreDirectoryDraft.Start(Scope, snapshot, route.Family, route.EntityId, Phone, Context.Country.Timezone); }
                    catch (CoreApiException)
                    {
                        Text("Запись недоступна или уже перемещена в архив.");
                        status.Text = "";
                        return;
                    }
                    // The new draft is saved with 0 as the third argument, and the route takes the
                    // draft's entity id so later reloads find it.
                    draft = await Services.DirectoryEditor.SaveAsync(Context, draft, 0, ct);
                    await Guard(version, ct);
                    route = route with { EntityId = draft.EntityId };
                }
            }
            // When a draft exists but the refresh failed, an empty snapshot is used, so the client
            // picker lists no clients.
            Render(draft, snapshot ?? new CoreDirectoriesSnapshot(Scope, [], [], []), intents, version, ct);
            }
            await Guard(version, ct);
            // Status text prefers the receipt, then an applied result, then the refresh-failure
            // notice, each with a refresh warning where needed.
            status.Text = receipt is not null
                ? receipt.Message + (refreshFailed ? " Список обновить не удалось." : "")
                : result?.State == CoreDirectoryIntentState.Applied
                    ? (refreshFailed ? "Изменение сохранено, список обновить не удалось." : "Изменение сохранено.")
                    : refreshFailed ? "Справочник недоступен. Показан сохранённый ввод; результат отправки можно проверить." : "";
        }
        catch (OperationCanceledException) { }
        catch (Exception x)
        {
            // Errors from a load that has since been superseded are dropped.
            if (active && version == generation)
            {
                rows.Children.Clear(); rows.Children.Add(status);
                status.Text = Error(x);
                Button("Повторить загрузку", Load);
            }
        }
    }

    /// <summary>
    /// Maps form field keys to Russian headers; unknown keys get a generic "Поле".
    /// </summary>
    static string Label(string field) => field switch
    {
        "fullName" => "Полное имя", "phone" => "Телефон", "address" => "Адрес", "notes" or "note" => "Примечание",
        "birthDate" => "Дата рождения (дд.мм.гггг)", "deathDate" => "Дата смерти (дд.мм.гггг)", "religion" => "Вероисповедание",
        "ritualNotes" => "Особенности обряда", "name" => "Название", "district" => "Район", "city" => "Населённый пункт",
        "lat" => "Широта", "lon" => "Долгота", _ => "Поле"
    };

    void Render(CoreDirectoryDraft draft, CoreDirectoriesSnapshot snapshot, IReadOnlyList<CoreDirectoryIntent> intents, long version, CancellationToken ct)
    {
        // A frozen draft, one already turned into a command, is shown read-only whatever the
        // user's rights.
        var writable = Writable && draft.FrozenCommandId is null;
        var projected = draft.Project(Phone);
        Text(draft.Family switch { "clients" => "Клиент", "deceased" => "Покойный", _ => "Кладбище" });
        var boxes = new Dictionary<string, TextBox>();
        // Mutable local state read by Save, so the picker's choice reaches the saved form.
        var clientSelection = projected.Form.Fields.GetValueOrDefault("clientId");
        ComboBox? phoneMode = null;
        foreach (var field in projected.Form.Fields)
        {
            if (field.Key == "clientId")
            {
                var query = new TextBox { Header = "Найти связанного клиента", IsEnabled = writable };
                var select = new ComboBox { Header = "Связанный клиент", IsEnabled = writable, HorizontalAlignment = HorizontalAlignment.Stretch };
                // Set during Populate so rebuilding the items does not overwrite clientSelection
                // through SelectionChanged.
                var updating = false;
                void Populate()
                {
                    updating = true; select.Items.Clear();
                    select.Items.Add(new ComboBoxItem { Content = "Без связи", Tag = "" });
                    // An empty query matches every name, giving the first 50 clients; for query
                    // "ив" with three matches and the linked client not among them, the list is
                    // "Без связи", the linked client, then the three.
                    var matches = snapshot.Clients.Where(c => c.FullName.Contains(query.Text, StringComparison.CurrentCultureIgnoreCase)).Take(50).ToList();
                    var saved = snapshot.Clients.SingleOrDefault(c => c.Record.ServerId == clientSelection);
                    if (saved is not null && !matches.Contains(saved)) matches.Insert(0, saved);
                    foreach (var client in matches) select.Items.Add(new ComboBoxItem { Content = client.FullName, Tag = client.Record.ServerId });
                    // A linked id missing from the snapshot keeps a placeholder item, so the link
                    // stays selected and is sent back unchanged.
                    if (clientSelection is not null && saved is null)
                        select.Items.Add(new ComboBoxItem { Content = "Связанный клиент недоступен", Tag = clientSelection });
                    // Selects by tag; no link selects the "Без связи" item, whose tag is empty.
                    select.SelectedItem = select.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == (clientSelection ?? ""));
                    updating = false;
                }
                query.TextChanged += (_, _) => Populate();
                select.SelectionChanged += (_, _) =>
                {
                    if (!updating && select.SelectedItem is ComboBoxItem item)
                        clientSelection = (string?)item.Tag is { Length: > 0 } selected ? selected : null;
                };
                Populate();
                rows.Children.Add(query);
                rows.Children.Add(select);
                continue;
            }
            var box = new TextBox { Header = Label(field.Key), Text = field.Value ?? "", MaxLength = 8000, IsEnabled = writable };
            boxes[field.Key] = box; rows.Children.Add(box);
            if (field.Key == "phone")
            {
                phoneMode = new ComboBox { Header = "Изменение телефона", IsEnabled = writable };
                foreach (var item in new[] { "Оставить без изменений", "Очистить номер", "Заменить номер" }) phoneMode.Items.Add(item);
                // The initial selection comes from the form's PhoneMode cast to its index.
                phoneMode.SelectedIndex = (int)projected.Form.PhoneMode; rows.Children.Add(phoneMode);
            }
        }
        // Starts from all projected fields, so fields without a text box keep their values, then
        // overwrites them with box text; the captured draft is not updated afterwards, so every
        // caller reloads after saving.
        async Task<CoreDirectoryDraft> Save(bool archive = false)
        {
            var fields = new Dictionary<string, string>(projected.Form.Fields);
            foreach (var item in boxes) fields[item.Key] = item.Value.Text;
            // Only deceased records carry the client link from the picker.
            if (draft.Family == "deceased") fields["clientId"] = clientSelection!;
            // Without phone permission the phone is always sent as Unchanged, whatever the combo
            // box shows. The combo box index maps directly onto CorePhoneWriteKind.
            var form = new CoreDirectoryForm(fields, Phone && phoneMode is not null ? (CorePhoneWriteKind)phoneMode.SelectedIndex : CorePhoneWriteKind.Unchanged, archive);
            return await Services.DirectoryEditor.SaveAsync(Context, draft with { Revision = draft.Revision + 1, Form = form }, draft.Revision, ct);
        }
        if (draft.Family == "cemeteries")
        {
            Button("Выбрать точку на карте", async () =>
            {
                await Guard(version, ct);
                CoreCemeteryPoint? current = null;
                // Requires the cemetery form to contain lat and lon fields, or the indexer throws.
                var lat = boxes["lat"].Text.Trim();
                var lon = boxes["lon"].Text.Trim();
                // With both boxes empty the map opens without a point; if either is filled, both
                // must parse.
                if (lat.Length > 0 || lon.Length > 0)
                {
                    // For example "53,9" becomes "53.9" and parses as 53.9 under the invariant
                    // culture, while text that is not a number raises invalid_coordinates.
                    if (!double.TryParse(lat.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) ||
                        !double.TryParse(lon.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x))
                        throw new CoreApiException("invalid_coordinates");
                    // The starting point is built by serializing the numbers to JSON and reading
                    // them through the map's message parser.
                    current = CoreCemeteryMap.ParseMessage(JsonSerializer.Serialize(new { lat = y, lon = x }));
                }
                var selected = await CoreCemeteryMapDialog.ShowAsync(XamlRoot, current, ct);
                await Guard(version, ct);
                if (selected is { } point)
                {
                    // The round-trip format with the invariant culture keeps full precision and a
                    // dot separator.
                    boxes["lat"].Text = point.Latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    boxes["lon"].Text = point.Longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                }
            }, writable);
        }
        if (draft.Family == "clients" && !Phone)
            Text(projected.ClientBase?.HasPhone == true
                ? "Телефон скрыт. Остальные поля можно изменить без изменения телефона."
                : "Изменение телефона недоступно.");
        // Reloading after the save rebuilds the form from the stored draft and its new revision.
        Button("Сохранить черновик", async () => { await Save(); await Guard(version, ct); await Load(); }, writable);
        // Saves with the archive flag, freezes the result into a command, executes it and reloads
        // with the outcome.
        async Task Send(bool archive)
        {
            var source = await Save(archive); await Guard(version, ct);
            var frozen = await Services.DirectoryEditor.FreezeAsync(Context, source, ct); await Guard(version, ct);
            // On failure the page reloads first and the error is set afterwards, because the
            // reload resets the status text.
            try { var outcome = await Services.DirectoryCommands.ExecuteAsync(Context, frozen.CommandId, false, false, ct); await Guard(version, ct); await LoadResult(outcome); }
            catch (OperationCanceledException) { throw; }
            catch (Exception x) { await Guard(version, ct); await Load(); if (active) status.Text = Error(x); }
        }
        Button("Сохранить в справочник", () => Send(false), writable);
        // Deletion is offered only for records that already exist on the server and whose family
        // and role allow archiving.
        if (draft.BaseVersion > 0 && CoreDirectoryRules.CanArchive(draft.Family, Context.ServerRole))
            Button("Удалить", async () =>
            {
                var name = projected.CemeteryBase?.Name ?? projected.Form.Fields.GetValueOrDefault("name") ?? "";
                if (!await Confirm("Удалить кладбище?", CoreDirectoryRules.CemeteryArchiveMessage(name, Context.ServerRole))) return;
                await Guard(version, ct);
                await Send(true);
            }, writable);
        if (draft.FrozenCommandId is { } command)
        {
            // Single requires exactly one journal intent for the frozen command id.
            var intent = intents.Single(i => i.CommandId == command);
            Text("Ввод сохранён. До подтверждения результата изменять его нельзя.");
            if (intent.State == CoreDirectoryIntentState.Pending)
                Text(CoreCemeteryReceipt.Describe(intent).Message);
            if (intent.Unresolved) Recovery(intent, version, ct);
            else if (intent.State == CoreDirectoryIntentState.Rejected)
                Button("Продолжить исправление", async () =>
                {
                    await Services.DirectoryEditor.ReopenAsync(Context, draft, ct); await Guard(version, ct); await Load();
                }, Writable);
        }
        // Disabled while any unresolved intent exists for the same domain.
        if (draft.BaseVersion > 0)
            Button("Загрузить актуальные данные", async () =>
            {
                if (!await Confirm("Загрузить актуальную запись?", "Ввод в этой форме будет заменён текущими данными справочника. Проверьте их перед отправкой.")) return;
                await Guard(version, ct);
                var refreshed = await Services.Directories.RefreshAsync(Context, ct);
                await Guard(version, ct);
                // The replacement draft is built from freshly refreshed data with the next
                // revision and saved against the current one.
                var replacement = CoreDirectoryDraft.Start(Scope, refreshed, draft.Family, draft.EntityId, Phone, Context.Country.Timezone) with
                { Revision = draft.Revision + 1 };
                await Services.DirectoryEditor.ReplaceBaseAsync(Context, replacement, draft.Revision, ct);
                await Guard(version, ct); await Load();
            }, Writable && !intents.Any(i => i.Domain == draft.Domain && i.Unresolved));
    }
    /// <summary>
    /// Renders the status text and the actions available for an unfinished send attempt.
    /// </summary>
    void Recovery(CoreDirectoryIntent intent, long version, CancellationToken ct)
    {
        Text(intent.State switch
        {
            CoreDirectoryIntentState.Prepared => "Изменения ожидают отправки.",
            CoreDirectoryIntentState.Conflict => "Запись изменилась на сервере. Проверьте результат или прекратите эту попытку.",
            CoreDirectoryIntentState.CancelRequested => "Ожидается прекращение попытки.",
            _ => "Результат отправки пока неизвестен."
        });
        // Checking a result needs no write rights; sending a prepared change does.
        Button(intent.State == CoreDirectoryIntentState.Prepared ? "Отправить сохранённые изменения" : "Проверить результат", async () =>
        {
            var outcome = await Services.DirectoryCommands.ExecuteAsync(Context, intent.CommandId, false, false, ct); await Guard(version, ct); await LoadResult(outcome);
        }, intent.State != CoreDirectoryIntentState.Prepared || Writable);
        // Only this retry sets the first flag of ExecuteAsync, and only for attempts whose result
        // is unknown.
        if (intent.State == CoreDirectoryIntentState.Unknown)
            Button("Повторить без изменений", async () =>
            {
                var outcome = await Services.DirectoryCommands.ExecuteAsync(Context, intent.CommandId, true, false, ct); await Guard(version, ct); await LoadResult(outcome);
            }, Writable);
        // Only this action sets the last flag, and it stays enabled for every user.
        Button("Прекратить попытку", async () =>
        {
            if (!await Confirm("Прекратить попытку?", "Если изменения уже сохранены на сервере, они останутся сохранёнными. Это действие не отменяет сохранённые изменения.")) return;
            await Guard(version, ct);
            var outcome = await Services.DirectoryCommands.ExecuteAsync(Context, intent.CommandId, false, true, ct); await Guard(version, ct); await LoadResult(outcome);
        }, true);
    }
}
