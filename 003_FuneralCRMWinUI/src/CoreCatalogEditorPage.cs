/*
 * Drives a catalog editor screen that is built entirely in code and rebuilt on each load, choosing
 * between browsing, saved changes, a stored copy and a field editor from the navigation
 * parameter's mode. Every asynchronous step captures the current generation counter and passes
 * through Guard, which rejects work once the page has been cleared or reloaded and revalidates the
 * route's context against a fresh session snapshot. Field edits flow through SetValue into an edit
 * buffer that saves the draft locally; sending freezes the draft into a stored command and
 * executes it. Load must flush any pending buffer before tearing down state, and navigation away
 * waits for that flush too.
 */
#pragma warning disable CS0436
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreCatalogEditorPage : Page
{
    /// <summary>
    /// Root container for all generated content; Load and Clear empty it, and Button and Text
    /// append to it in call order, so the order of calls sets the visual order.
    /// </summary>
    private readonly StackPanel rows = new()
    {
        Spacing = 12,
        Padding = new Thickness(24),
        MaxWidth = 900,
    };
    /// <summary>
    /// Shared status line; Load re-adds the same instance as the first child after each rebuild, so
    /// messages set on it survive only until the next Load resets its text.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private App App => (App)Microsoft.UI.Xaml.Application.Current;
    private CoreOrderWorkspace Services => App.CoreOrders;
    /// <summary>
    /// Set by OnNavigatedTo and replaced by Go and ReloadNotice before Load; null after Clear,
    /// which also makes Current return false.
    /// </summary>
    private CoreCatalogNavigation? route;
    private CoreCatalogDraftView? draft;
    private CoreCatalogRawForm? form;
    /// <summary>
    /// Present only while a writable, non-restore draft is open; set to null once a draft is frozen
    /// or set aside, so later loads and navigation stop flushing it.
    /// </summary>
    private CoreCatalogEditBuffer? buffer;
    /// <summary>
    /// Replaced by each Load and disposed by Clear; its token is the one passed to every service
    /// call made by the page built at that load.
    /// </summary>
    private CancellationTokenSource? stop;
    /// <summary>
    /// Incremented by Clear and by each successful Load; callbacks compare their captured value
    /// with it, so work started for an older page becomes a no-op.
    /// </summary>
    private long generation;
    private bool active;
    /// <summary>
    /// Set just before re-issuing a navigation that was held back for a flush, so the second
    /// OnNavigatingFrom call passes straight through instead of cancelling again.
    /// </summary>
    private bool leaving;
    /// <summary>
    /// Server id to display name and category lookups, rebuilt by Index from the latest catalog
    /// refresh and used by ParentName and the link checks.
    /// </summary>
    private readonly Dictionary<string, string> categoryLabels = [];
    private readonly Dictionary<string, string> groupLabels = [];
    private readonly Dictionary<string, string> productLabels = [];
    private readonly Dictionary<string, string> subcategoryLabels = [];
    private readonly Dictionary<string, string> productCategories = [];
    private readonly Dictionary<string, string> subcategoryCategories = [];
    /// <summary>
    /// Stock-tracking flag per category server id; Index adds to it without clearing it first, so
    /// entries remain until Clear.
    /// </summary>
    private readonly Dictionary<string, bool?> categoryTracked = [];
    private StackPanel? initialQuantityPanel;
    private TextBox? initialQuantityBox;

    public CoreCatalogEditorPage()
    {
        var scroller = new ScrollViewer { Content = rows };
        Content = scroller;
        // Clearing on unload bumps the generation and cancels the token, so any awaited work still
        // running for this page stops touching the UI.
        Unloaded += (_, _) => Clear();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Clearing first drops any state left from a previous visit; a parameter that is not a
        // catalog navigation leaves the page empty and inactive.
        Clear();
        if (e.Parameter is not CoreCatalogNavigation next) return;
        route = next;
        stop = new CancellationTokenSource();
        active = true;
        // Load runs unawaited; its own try block reports failures through the status line.
        _ = Load();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// async void is needed to await the flush, but the event args are read synchronously first,
    /// because after the first await cancelling the navigation has no effect.
    /// </summary>
    protected override async void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
        if (leaving)
        {
            base.OnNavigatingFrom(e);
            return;
        }
        // With unsaved input the navigation is cancelled, the buffer is flushed, and the same
        // navigation is repeated afterwards; a clean buffer or no buffer lets it proceed
        // immediately.
        if (buffer != null && buffer.IsDirty)
        {
            e.Cancel = true;
            // Target page, parameter and navigation mode are copied before awaiting so the
            // navigation can be replayed with the same direction once the flush completes.
            var v=generation;var target=e.SourcePageType;var parameter=e.Parameter;var mode=e.NavigationMode;
            rows.IsHitTestVisible=false;
            try
            {
                await buffer.FlushAsync();
                await Guard(v,stop!.Token);
                leaving=true;
                // Back and forward are replayed as GoBack and GoForward to keep the frame's
                // history intact; any other mode becomes a fresh Navigate with the original
                // parameter.
                if(mode==NavigationMode.Back)Frame.GoBack();
                else if(mode==NavigationMode.Forward)Frame.GoForward();
                else Frame.Navigate(target,parameter);
            }
            catch(Exception ex)
            {
                // On a failed flush or a stale context the navigation is not replayed and the user
                // stays on the page with the error shown.
                if(Current(v))status.Text="Черновик не сохранён. "+CoreCatalogUi.Error(ex);
            }
            finally
            {
                // The page was frozen during the flush; it is re-enabled only if still current,
                // since a successful navigation clears it anyway.
                if(Current(v))rows.IsHitTestVisible=true;
            }
            return;
        }
        base.OnNavigatingFrom(e);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Clear();

    /// <summary>
    /// A captured generation is current only while the page is active, no reload or clear has
    /// happened since, a route exists and the token is not cancelled.
    /// </summary>
    private bool Current(long v) => active && generation == v && route != null && stop?.IsCancellationRequested == false;

    /// <summary>
    /// Resets all page state and bumps the generation, so every pending callback holding an older
    /// value stops at its next Current check.
    /// </summary>
    private void Clear()
    {
        active = false;
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        route = null;
        draft = null;
        form = null;
        buffer = null;
        leaving = false;
        rows.Children.Clear();
        categoryLabels.Clear();
        groupLabels.Clear();
        productLabels.Clear();
        subcategoryLabels.Clear();
        productCategories.Clear();
        subcategoryCategories.Clear();
        categoryTracked.Clear();
        initialQuantityPanel = null;
        initialQuantityBox = null;
        status.Text = "";
    }

    /// <summary>
    /// Throws OperationCanceledException both before and after fetching the snapshot if the page
    /// moved on, so callers can treat staleness like cancellation; Validate then checks that the
    /// session still matches the route's context and returns the fresh snapshot.
    /// </summary>
    private async Task<CoreSnapshot> Guard(long v, CancellationToken ct)
    {
        if (!Current(v)) throw new OperationCanceledException();
        var before = route!.Context;
        var current = await App.CoreClient.Session.SnapshotAsync(ct);
        if (!Current(v)) throw new OperationCanceledException();
        before.Validate(current);
        return current;
    }

    private void Text(string value, int size = 16)
    {
        rows.Children.Add(new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Each button remembers the generation at creation; a click after a reload does nothing, and
    /// during the action the whole panel ignores input so the same or another action cannot start
    /// twice.
    /// </summary>
    private void Button(string label, Func<Task> action, bool enabled = true)
    {
        var v = generation;
        var button = new Button { Content = label, IsEnabled = enabled };
        button.Click += async (_, __) =>
        {
            if (!Current(v)) return;
            rows.IsHitTestVisible = false;
            try
            {
                await action();
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Cancellation is silent, while any other error shows on the status line only if
                // this page is still the current one.
                if (Current(v)) status.Text = CoreCatalogUi.Error(e);
            }
            finally
            {
                // When the action itself reloaded the page, the generation has changed and this is
                // skipped; Load sets hit testing back to true for the new content instead.
                if (Current(v)) rows.IsHitTestVisible = true;
            }
        };
        rows.Children.Add(button);
    }

    /// <summary>
    /// Returns whether the primary button was chosen, but Guard runs either way, so a dialog
    /// answered after the page changed throws cancellation instead of returning.
    /// </summary>
    private async Task<bool> Confirm(string title, string message)
    {
        var v = generation;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            PrimaryButtonText = "Продолжить",
            CloseButtonText = "Назад",
            DefaultButton = ContentDialogButton.Close,
        };
        var result = await dialog.ShowAsync();
        var confirmed = result == ContentDialogResult.Primary;
        await Guard(v, stop!.Token);
        return confirmed;
    }

    /// <summary>
    /// The transition helper receives the current buffer and a predicate that also requires the
    /// route to be unchanged, so a second navigation started meanwhile invalidates this one before
    /// the route is replaced.
    /// </summary>
    private async Task Go(CoreCatalogNavigation next)
    {
        var v = generation;
        var captured = route!;
        var ct = stop!.Token;
        await CoreCheckoutPageTransitions.ReloadAsync(buffer, () => Current(v) && route == captured, async () =>
        {
            await Guard(v, ct);
            route = next;
            await Load();
        });
    }

    /// <summary>
    /// Flushes the old buffer before anything is torn down; if that flush or the following guard
    /// fails, the page keeps its current content and only shows the error, so unsaved input is not
    /// discarded.
    /// </summary>
    private async Task Load()
    {
        var old = generation;
        var currentBuffer = buffer;
        if (currentBuffer != null)
        {
            try
            {
                await currentBuffer.FlushAsync();
                await Guard(old, stop!.Token);
            }
            catch (Exception e)
            {
                if (Current(old)) status.Text = "Черновик не сохранён. " + CoreCatalogUi.Error(e);
                return;
            }
        }
        // A new token source and generation are created for the rebuilt page, cancelling all
        // requests started by the previous content.
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        var v = ++generation;
        buffer = null;
        draft = null;
        form = null;
        initialQuantityPanel = null;
        initialQuantityBox = null;
        rows.Children.Clear();
        // Hit testing is restored here because the button that triggered the reload disabled it
        // and, being stale now, will not re-enable it.
        rows.IsHitTestVisible = true;
        rows.Children.Add(status);
        status.Text = "";
        var captured = route!;
        // These two navigation buttons are created after the generation increment, so they belong
        // to the new page and stay usable whatever the mode.
        Button("Каталог", () => Go(captured with { Mode = "browse", Family = CoreCatalogFamily.Categories, Id = null }));
        Button("Сохранённые изменения каталога", () => Go(captured with { Mode = "saved", Id = null }));
        try
        {
            var snapshot = await Guard(v, ct);
            // Mode selects the content: browse, saved and copy have their own builders, and any
            // other mode opens the draft for the route's family and id and shows the editor.
            if (captured.Mode == "browse") await Browse(snapshot, v, ct);
            else if (captured.Mode == "saved") await Saved(snapshot, v, ct);
            else if (captured.Mode == "copy") await Copy(snapshot, captured.Id!, v, ct);
            else
            {
                var opened = await Services.CatalogEditor.OpenAsync(snapshot, captured.Family, captured.Id, ct);
                await Guard(v, ct);
                // The opened draft is stored only after a second guard, so a draft that arrives
                // after the page changed is never attached.
                draft = opened;
                await Editor(snapshot, v, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (Current(v))
            {
                status.Text = CoreCatalogUi.Error(e);
                // Retry simply reruns Load with the same route.
                Button("Повторить загрузку", Load);
            }
        }
    }

    /// <summary>
    /// Builds shortcut buttons for every family, then a search over the refreshed catalog; create
    /// buttons are disabled when the snapshot lacks write access for that family.
    /// </summary>
    private async Task Browse(CoreSnapshot snapshot, long v, CancellationToken ct)
    {
        var captured = route!;
        Button("Новая категория", () => Go(captured with { Mode = "edit", Family = CoreCatalogFamily.Categories, Id = null }), CoreCatalogUi.CanWrite(snapshot, CoreCatalogFamily.Categories));
        Button("Новый товар", () => Go(captured with { Mode = "edit", Family = CoreCatalogFamily.Products, Id = null }), CoreCatalogUi.CanWrite(snapshot, CoreCatalogFamily.Products));
        foreach (var family in new[] { CoreCatalogFamily.Subcategories, CoreCatalogFamily.SizeGroups, CoreCatalogFamily.SizeOptions, CoreCatalogFamily.ProductSubcategories, CoreCatalogFamily.ProductSizeGroupLinks, CoreCatalogFamily.ProductAutoAdd })
        {
            Button(CoreCatalogUi.Family(family) + ": список", () => Go(captured with { Mode = "browse", Family = family, Id = null }));
            Button("Создать: " + CoreCatalogUi.Family(family), () => Go(captured with { Mode = "edit", Family = family, Id = null }), CoreCatalogUi.CanWrite(snapshot, family));
        }
        // The refreshed catalog data is indexed so labels and category lookups match what the
        // search lists.
        var data = await Services.Catalog.RefreshAsync(captured.Context, ct);
        await Guard(v, ct);
        Index(data);
        var linkRows = CoreCatalogUi.LinkRows(data);
        var search = new TextBox { PlaceholderText = "Поиск по названию" };
        var matches = new StackPanel { Spacing = 8 };
        rows.Children.Add(search);
        rows.Children.Add(matches);
        search.TextChanged += (_, __) => RefreshMatches();
        RefreshMatches();
        Text("Показано до 50 результатов. Уточните поиск.");

        // Runs on each keystroke and once initially; it rebuilds the match buttons from the data
        // loaded above without another request.
        void RefreshMatches()
        {
            if (!Current(v)) return;
            matches.Children.Clear();
            var all = data.Categories.Select(c => (CoreCatalogFamily.Categories, c.Record.ServerId, c.Name))
                .Concat(data.Products.Select(p => (CoreCatalogFamily.Products, p.Record.ServerId, p.Name)))
                .Concat(data.Subcategories.Select(p => (CoreCatalogFamily.Subcategories, p.Record.ServerId, p.Name)))
                .Concat(data.SizeGroups.Select(p => (CoreCatalogFamily.SizeGroups, p.Record.ServerId, p.Name)))
                .Concat(data.SizeOptions.Select(p => (CoreCatalogFamily.SizeOptions, p.Record.ServerId, p.Name)))
                .Concat(linkRows.Select(p => (p.Family, p.Id, p.Name)));
            // When the route's family is a relation only that family's link rows are listed;
            // otherwise only categories and products, so the other record families need their own
            // list route. Link rows also match on their product and parent ids, and at most 50
            // results are shown.
            var selected = all.Where(x => CoreCatalogWriteSchema.IsRelation(captured.Family) ? x.Item1 == captured.Family : x.Item1 is CoreCatalogFamily.Categories or CoreCatalogFamily.Products)
                .Where(x => { var link = linkRows.FirstOrDefault(l => l.Family == x.Item1 && l.Id == x.Item2); return CoreCatalogUi.Matches(search.Text, x.Item3, x.Item2, link?.ProductId, link?.ParentId); })
                .Take(50);
            foreach (var item in selected)
            {
                var button = new Button { Content = CoreCatalogUi.Family(item.Item1) + ": " + item.Item3 };
                // These buttons bypass the Button helper, so the panel stays clickable; the guard
                // still stops a click on a stale list and errors go to the status line.
                button.Click += async (_, __) =>
                {
                    try
                    {
                        await Guard(v, ct);
                        await Go(captured with { Mode = "edit", Family = item.Item1, Id = item.Item2 });
                    }
                    catch (Exception e)
                    {
                        if (Current(v)) status.Text = CoreCatalogUi.Error(e);
                    }
                };
                matches.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// Loads enabled drafts, stored copies and journal commands, guarding after each request, then
    /// lists drafts, copies and commands with actions matching each command's state.
    /// </summary>
    private async Task Saved(CoreSnapshot s, long v, CancellationToken ct)
    {
        var context = route!;
        var drafts = CoreCatalogUi.EnabledDrafts(await Services.CatalogEditor.DiscoverAsync(s, ct)); await Guard(v, ct);
        var copies = CoreCatalogUi.EnabledCopies(await Services.CatalogEditor.CopiesAsync(s, ct)); await Guard(v, ct);
        // Journal commands are scoped by the signed-in user's id and the tenant id from the
        // snapshot.
        var commands = CoreCatalogUi.EnabledCommands(await Services.CatalogJournal.CommandsAsync(new CoreDataScope(s.Credentials.User.Id, s.TenantId), ct)); await Guard(v, ct);
        Text("Черновики", 22);
        foreach (var item in drafts) Button(CoreCatalogUi.Family(item.Original.Family) + ": " + DraftName(item), () => Go(context with { Mode = "edit", Family = item.Original.Family, Id = item.Original.Id }));
        Text("Сохранённые копии", 22);
        foreach (var copy in copies) Button(CoreAmendmentUiProjection.CopyLabel(copy.Reason) + ": " + CoreCatalogUi.Family(copy.Draft.Original.Family) + " — " + DraftName(copy.Draft), () => Go(context with { Mode = "copy", Id = copy.Id }));
        var archives = CoreCatalogUi.RestorableArchives(commands);
        // Newest commands come first; each one is named after a matching draft, otherwise a
        // matching copy, otherwise the raw entity id.
        foreach (var command in commands.OrderByDescending(c => c.CreatedAt))
        {
            var draftMatch = drafts.FirstOrDefault(d => d.Original.Id == command.Command.EntityId && d.Original.Family == command.Command.Family);
            var copyMatch = draftMatch == null
                ? copies.FirstOrDefault(c => c.Draft.Original.Id == command.Command.EntityId && c.Draft.Original.Family == command.Command.Family)
                : null;
            var draftName = draftMatch != null ? DraftName(draftMatch)
                : copyMatch != null ? DraftName(copyMatch.Draft)
                : command.Command.EntityId;
            Text(CoreCatalogUi.Operation(command.Command.Operation) + " — " + CoreCatalogUi.Family(command.Command.Family) + ": " + draftName + " — " + CoreCatalogUi.State(command.State), 16);
            // Unresolved commands get recovery actions; applied ones get a readback action and,
            // when restorable, a restore action.
            if (command.Unresolved) Recovery(s, command, v, ct);
            else if (command.State == CoreCatalogStoredState.Applied)
            {
                Button("Обновить подтверждённый результат", () => Readback(s, command.Command.CommandId, v, ct));
                // Restore is offered only for commands listed as restorable archives and only when
                // no draft for the same family and entity already exists.
                if (archives.Contains(command.Command.CommandId) && !drafts.Any(d => d.Original.Family == command.Command.Family && d.Original.Id == command.Command.EntityId))
                    Button("Восстановить архивную запись", async () =>
                    {
                        if (!await Confirm("Восстановить запись?", "Запись вернётся в активный список с сохранёнными на сервере полями.")) return;
                        var restored = await Services.CatalogEditor.RestoreArchivedAsync(s, command.Command.CommandId, ct);
                        await Guard(v, ct);
                        await Go(context with { Mode = "edit", Family = restored.Original.Family, Id = restored.Original.Id });
                    }, CoreCatalogUi.CanWrite(s, command.Command.Family));
            }
        }
    }

    /// <summary>
    /// Link families get a title built from their endpoint names; other families use the edited
    /// name, then the original name, then the family label.
    /// </summary>
    private string DraftName(CoreCatalogDraftView value) => CoreCatalogUi.IsLink(value.Original.Family)
        ? CoreCatalogUi.LinkTitle(value.Original.Family, value.Form, ParentName)
        : value.Form.Fields.GetValueOrDefault(CoreCatalogKey.Name)?.Text ?? value.Original.Fields.GetValueOrDefault(CoreCatalogKey.Name)?.Text ?? CoreCatalogUi.Family(value.Original.Family);

    /// <summary>
    /// Shows a read-only view of one stored copy. Single throws when the id is not among the
    /// enabled copies, and Load's handler turns that into an error with a retry button.
    /// </summary>
    private async Task Copy(CoreSnapshot s, string id, long v, CancellationToken ct)
    {
        var copies = CoreCatalogUi.EnabledCopies(await Services.CatalogEditor.CopiesAsync(s, ct)); await Guard(v, ct);
        var copy = copies.Single(c => c.Id == id);
        Text(CoreAmendmentUiProjection.CopyLabel(copy.Reason) + ": " + DraftName(copy.Draft), 22);
        foreach (var field in copy.Draft.Form.Fields)
        {
            // Cover images are not shown as text, and endpoint ids are resolved through the
            // indexed labels, which stay empty here unless another step indexed data first, so
            // unresolved ids fall to ParentLabel.
            Text(CoreCatalogUi.Label(field.Key) + ": " + (field.Key == CoreCatalogKey.CoverUri ? "Сохранённое изображение" : CoreCatalogUi.IsEndpoint(field.Key) ? ParentName(field.Key, field.Value.Text) : CoreCatalogUi.Display(field.Key, field.Value)), 16);
        }
        Button("Вернуться к этой копии", async () =>
        {
            var restored = await Services.CatalogEditor.RestoreCopyAsync(s, id, ct);
            await Guard(v, ct);
            await Go(route! with { Mode = "edit", Family = restored.Original.Family, Id = restored.Original.Id });
        }, CoreCatalogUi.CanWrite(s, copy.Draft.Original.Family));
    }

    /// <summary>
    /// Maps presence and raw text to readable labels: a null value, an omitted value, the literal
    /// strings true and false, and otherwise the text itself or empty.
    /// </summary>
    private static string Display(CoreCheckoutRawValue value) => value.Presence == CoreCheckoutPresence.Null ? "Не указано" : value.Presence == CoreCheckoutPresence.Omitted ? "Без изменения" : value.Text == "true" ? "Да" : value.Text == "false" ? "Нет" : value.Text ?? "";

    /// <summary>
    /// Builds the field editor for the open draft. Editing is allowed only with write access and no
    /// frozen command; restore drafts are shown read-only but can still be sent as a restore.
    /// </summary>
    private async Task Editor(CoreSnapshot s, long v, CancellationToken ct)
    {
        var view = draft!; form = view.Form; Text(DraftName(view), 24);
        var writable = CoreCatalogUi.CanWrite(s, view.Original.Family) && view.FrozenCommandId == null;
        var restore = view.RestoreFromArchive != null;
        var canSeeFinancial = CoreCatalogWriteSchema.CanSeeFinancial(s);
        // Services, App and the route context are captured so the buffer's save callback keeps
        // using them after the route field changes.
        var services = Services; var app = App; var context = route!.Context;
        if (writable && !restore)
        {
            // The save callback updates this local revision after each save, so the next save is
            // made against the revision the previous one produced rather than the one the editor
            // opened with.
            var saveRevision = view.Revision;
            // The buffer's save callback revalidates the session context, checks the page is still
            // current on both sides of the save, and then replaces the stored draft with the saved
            // one.
            var capturedBuffer = buffer = new CoreCatalogEditBuffer(async captured =>
            {
                var current = await app.CoreClient.Session.SnapshotAsync(ct);
                context.Validate(current);
                if (!Current(v)) throw new OperationCanceledException();
                var saved = await services.CatalogEditor.SaveAsync(current, view.Original.Family, view.Original.Id,
                    saveRevision, captured, ct);
                if (!Current(v)) throw new OperationCanceledException();
                saveRevision = saved.Revision;
                draft = saved;
            }, () => Current(v));
            // Saved and Failed are marshalled onto the UI thread; the success message is shown
            // only if this is still the active buffer and no newer input arrived meanwhile.
            capturedBuffer.Saved += () => DispatcherQueue.TryEnqueue(() =>
            {
                if (Current(v) && ReferenceEquals(buffer, capturedBuffer) && !capturedBuffer.IsDirty) status.Text = "Черновик сохранён на устройстве.";
            });
            capturedBuffer.Failed += e => DispatcherQueue.TryEnqueue(() =>
            {
                if (Current(v) && ReferenceEquals(buffer, capturedBuffer)) status.Text = "Черновик не сохранён. " + CoreCatalogUi.Error(e);
            });
        }
        var errors = new Dictionary<CoreCatalogKey, TextBlock>();
        var linkError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (CoreCatalogUi.IsLink(view.Original.Family))
            rows.Children.Add(linkError);
        // A group header is written only when the group changes from the previous key, so keys of
        // one group are expected next to each other in the field order.
        string? group = null;
        foreach (var key in CoreCatalogUi.Fields(view, canSeeFinancial))
        {
            var g = CoreCatalogUi.Group(key);
            if (group != g) { Text(g, 20); group = g; }
            // A field missing from the form is treated as omitted.
            var value = form.Fields.GetValueOrDefault(key) ?? new CoreCheckoutRawValue(CoreCheckoutPresence.Omitted, null, null);
            var panel = new StackPanel { Spacing = 4 };
            rows.Children.Add(panel);
            var enabled = writable && !restore;
            // Endpoint fields store an id and are edited through the picker dialog; the label
            // shows the parent name and is refreshed in the background once catalog data has
            // loaded, which then also rechecks the link consistency message.
            if (CoreCatalogUi.IsEndpoint(key))
            {
                var label = new TextBlock { Text = CoreCatalogUi.Label(key) + ": " + ParentName(key, value.Text), TextWrapping = TextWrapping.Wrap };
                panel.Children.Add(label);
                var button = new Button { Content = "Выбрать: " + CoreCatalogUi.Label(key), IsEnabled = enabled };
                button.Click += async (_, __) =>
                {
                    try
                    {
                        await PickParent(key, v, ct, selected =>
                        {
                            SetValue(key, CoreCheckoutRawValue.Value(selected));
                            label.Text = CoreCatalogUi.Label(key) + ": " + ParentName(key, selected);
                        });
                    }
                    catch (Exception e) { if (Current(v)) status.Text = CoreCatalogUi.Error(e); }
                };
                panel.Children.Add(button);
                if (value.Text != null) _ = RefreshParentLabel(key, label, value.Text, v, ct,
                    () => linkError.Text = CoreCatalogUi.LinkMismatch(view.Original.Family, form!, productCategories, subcategoryCategories));
            }
            else if (key == CoreCatalogKey.ItemType || CoreCatalogWriteSchema.Kind(key) == CoreCatalogValueKind.Boolean)
            {
                var choices = (key == CoreCatalogKey.ItemType
                    ? new[] { ("Не указано", (string?)null), ("Товар", "PRODUCT"), ("Услуга", "SERVICE") }
                    : new[] { ("Не указано", (string?)null), ("Да", "true"), ("Нет", "false") });
                var choice = new ComboBox { Header = CoreCatalogUi.Label(key), IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (var (name, raw) in choices) choice.Items.Add(new ComboBoxItem { Content = name, Tag = raw });
                // The option whose raw value equals the field text is preselected, falling back to
                // the first, not-specified option; the handler is attached afterwards, so this
                // initial selection does not trigger SetValue.
                choice.SelectedIndex = Array.FindIndex(choices, o => o.Item2 == value.Text);
                if (choice.SelectedIndex < 0) choice.SelectedIndex = 0;
                choice.SelectionChanged += (_, __) =>
                {
                    var raw = (choice.SelectedItem as ComboBoxItem)?.Tag as string;
                    // Choosing the first option stores an explicit null rather than an omitted
                    // value.
                    SetValue(key, raw == null ? CoreCheckoutRawValue.Null : CoreCheckoutRawValue.Value(raw));
                };
                panel.Children.Add(choice);
            }
            else
            {
                // Null and omitted values both appear as an empty box, and any edit stores the
                // text as a value, so an empty box after typing is an empty string, not null.
                var input = new TextBox { Header = CoreCatalogUi.Label(key, view.Original.Family), Text = value.Presence != CoreCheckoutPresence.Value ? "" : value.Text ?? "", IsEnabled = enabled, MaxLength = 64000 };
                input.TextChanged += (_, __) => SetValue(key, CoreCheckoutRawValue.Value(input.Text));
                panel.Children.Add(input);
            }
            var error = new TextBlock { Text = CoreCatalogUi.FieldError(view, key, value), TextWrapping = TextWrapping.Wrap };
            errors[key] = error;
            panel.Children.Add(error);
            // Read-only fields get no clear or reset actions.
            if (!enabled) continue;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var clear = new Button { Content = "Очистить" };
            // Clear and reset store the new value and then reload; Load flushes the buffer first,
            // so the change is saved before the editor is rebuilt with it.
            clear.Click += async (_, __) => { try { SetValue(key, CoreCheckoutRawValue.Null); await Load(); } catch (Exception e) { if (Current(v)) status.Text = CoreCatalogUi.Error(e); } };
            var reset = new Button { Content = "Как в исходной записи" };
            // Reset copies the original record's raw value, or omitted if the original has no such
            // field.
            reset.Click += async (_, __) => { try { SetValue(key, view.Original.Fields.TryGetValue(key, out var o) ? o.Raw() : new CoreCheckoutRawValue(CoreCheckoutPresence.Omitted, null, null)); await Load(); } catch (Exception e) { if (Current(v)) status.Text = CoreCatalogUi.Error(e); } };
            actions.Children.Add(clear); actions.Children.Add(reset);
            panel.Children.Add(actions);
        }
        // The stock quantity box is added only for a new, editable product and starts hidden;
        // UpdateInitialQuantity decides visibility from the chosen category.
        if (view.Original.Family == CoreCatalogFamily.Products && view.Original.Version == 0 && writable && !restore)
        {
            initialQuantityBox = new TextBox { Header = "Количество на складе", PlaceholderText = "Не указано", InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } }, MaxLength = 16 };
            initialQuantityPanel = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed };
            initialQuantityPanel.Children.Add(initialQuantityBox);
            rows.Children.Add(initialQuantityPanel);
            UpdateInitialQuantity();
        }
        if (CoreCatalogWriteSchema.Allowed(view.Original.Family).Contains(CoreCatalogKey.CoverUri)) Text("Изображение сохраняется без изменений. Загрузка изображений будет добавлена отдельно.");
        // The explicit save only flushes the buffer; the same guard rules apply, so a stale page
        // reports nothing.
        if (buffer != null) Button("Сохранить черновик", async () =>
        {
            await buffer!.FlushAsync();
            await Guard(v, ct);
            status.Text = "Черновик сохранён на устройстве.";
        });
        // The journal is loaded to find the state of the draft's frozen command, if there is one.
        var commands = CoreCatalogUi.EnabledCommands(await Services.CatalogJournal.CommandsAsync(new CoreDataScope(s.Credentials.User.Id, s.TenantId), ct)); await Guard(v, ct);
        var id = view.FrozenCommandId;
        if (id != null)
        {
            // Single throws if the frozen command id is not among the enabled commands; a frozen
            // draft gets only recovery or continue actions and none of the send buttons below.
            var stored = commands.Single(c => c.Command.CommandId == id); Text(CoreCatalogUi.State(stored.State), 16);
            if (stored.Unresolved) Recovery(s, stored, v, ct);
            else if (stored.State == CoreCatalogStoredState.Cancelled) Button("Продолжить редактирование", async () =>
            {
                await Services.CatalogEditor.ReopenAsync(s, view.Original.Family, view.Original.Id,
                    view.Revision, id, ct);
                await Guard(v, ct);
                await Load();
            }, CoreCatalogUi.CanWrite(s, view.Original.Family));
            return;
        }
        // Flushes pending input, checks link consistency except for restores, and asks for
        // confirmation before sending.
        Button(restore ? "Восстановить запись" : "Сохранить в каталоге", async () =>
        {
            if (buffer != null) await buffer.FlushAsync();
            await Guard(v, ct);
            if (!restore)
            {
                var mismatch = CoreCatalogUi.LinkMismatch(view.Original.Family, form!, productCategories, subcategoryCategories);
                if (!string.IsNullOrEmpty(mismatch)) { linkError.Text = mismatch; return; }
            }
            if (!await Confirm(restore ? "Восстановить запись?" : "Сохранить изменения?", "Проверьте введённые поля. После отправки дождитесь подтверждения результата.")) return;
            // The draft is reread after the flush because saving replaces it with a newer
            // revision.
            var target = draft!;
            // Restore drafts send Restore; record families send Save; other families send Put for
            // a version 0 entity and Patch otherwise, so a new link row is a Put and an existing
            // one with version 3 a Patch.
            var operation = restore ? CoreCatalogOperation.Restore
                : CoreCatalogWriteSchema.IsRecord(target.Original.Family) ? CoreCatalogOperation.Save
                : target.Original.Version == 0 ? CoreCatalogOperation.Put : CoreCatalogOperation.Patch;
            await Send(s, target, operation, v, ct);
        }, writable);
        Button("Проверить актуальность перед отправкой", async () =>
        {
            if (buffer != null) await buffer.FlushAsync();
            await Guard(v, ct);
            // Restore drafts are rebound through their own call; other drafts are rebound with the
            // flag false, and the page is then reloaded to show the result.
            if (restore) await services.CatalogEditor.BindRestoreAsync(s, view.Original.Family, view.Original.Id,
                draft!.Revision, ct);
            else await services.CatalogEditor.RebindAsync(s, view.Original.Family, view.Original.Id, draft!.Revision, false, ct);
            await Guard(v, ct);
            await Load();
        }, writable);
        // Only existing records, with a version above 0, can load the current server version,
        // which keeps the draft in stored copies before replacing the form; the flag true
        // distinguishes this from the freshness check.
        if (view.Original.Version > 0 && !restore)
        {
            Button("Загрузить актуальную версию", async () =>
            {
                if (buffer != null) await buffer.FlushAsync();
                await Guard(v, ct);
                if (!await Confirm("Загрузить текущую запись?", "Ваш черновик останется в сохранённых копиях. Проверьте загруженные поля перед отправкой.")) return;
                await services.CatalogEditor.RebindAsync(s, view.Original.Family, view.Original.Id, draft!.Revision, true, ct);
                await Guard(v, ct);
                await Load();
            }, writable);
            // Archiving applies only to record families and sends the draft as frozen at its
            // latest revision; the button label depends on the family.
            if (CoreCatalogWriteSchema.IsRecord(view.Original.Family))
            Button(view.Original.Family == CoreCatalogFamily.ProductAutoAdd ? "Архивировать правило" : CoreCatalogUi.IsLink(view.Original.Family) ? "Архивировать связь" : view.Original.Family == CoreCatalogFamily.Categories ? "Удалить категорию?".TrimEnd('?') : "Переместить запись в архив", async () =>
            {
                if (buffer != null) await buffer.FlushAsync();
                await Guard(v, ct);
                if (!await Confirm(view.Original.Family == CoreCatalogFamily.Categories ? "Удалить категорию?" : "Архивировать «" + DraftName(view) + "»?", "Запись исчезнет из активного списка. Сервер может отклонить архивирование при наличии связанных записей. Введённые правки полей этой операцией не сохраняются; черновик останется в копиях.")) return;
                await Send(s, draft!, CoreCatalogOperation.Archive, v, ct);
            }, writable);
        }
        // Sets the draft aside as a stored copy; the buffer is dropped before navigating so the
        // transition has nothing left to flush.
        Button("Отложить черновик в сохранённые копии", async () =>
        {
            if (buffer != null) await buffer.FlushAsync();
            await Guard(v, ct);
            await services.CatalogEditor.ArchiveAsync(s, view.Original.Family, view.Original.Id, draft!.Revision, ct);
            await Guard(v, ct);
            buffer = null;
            await Go(route! with { Mode = "saved", Id = null });
        }, writable);

        // Ignores input when the page is stale or read-only. Each change builds a new form object,
        // so PickParent can detect edits made while its dialog was open by reference comparison,
        // and the buffer receives every change.
        void SetValue(CoreCatalogKey key, CoreCheckoutRawValue value)
        {
            if (!Current(v) || buffer == null) return;
            form = new CoreCatalogRawForm(form!.Fields.SetItem(key, value));
            status.Text = "Есть несохранённый ввод…";
            if (errors.TryGetValue(key, out var fieldError)) fieldError.Text = CoreCatalogUi.FieldError(view, key, value);
            linkError.Text = CoreCatalogUi.LinkMismatch(view.Original.Family, form, productCategories, subcategoryCategories);
            buffer.Capture(form);
            // Changing the category may change whether the stock quantity box is shown.
            if (key == CoreCatalogKey.CategoryId) UpdateInitialQuantity();
        }
    }

    /// <summary>
    /// Refreshes the catalog, offers the allowed endpoint choices in a searchable dialog, and hands
    /// the chosen id to the callback only if nothing changed meanwhile.
    /// </summary>
    private async Task PickParent(CoreCatalogKey key, long v, CancellationToken ct, Action<string> chosen)
    {
        var captured = route!.Context;
        var capturedBuffer = buffer;
        var capturedDraft = draft;
        var capturedForm = form;
        var data = await Services.Catalog.RefreshAsync(captured, ct);
        await Guard(v, ct); Index(data);
        // Choices are computed from the form as it was when the picker opened, since some choices
        // depend on other fields.
        var endpointChoices = CoreCatalogUi.EndpointChoices(key, data, capturedForm!);
        var query = new TextBox { Header = "Поиск" };
        var options = new ComboBox { Header = CoreCatalogUi.Label(key), HorizontalAlignment = HorizontalAlignment.Stretch };
        void Refresh()
        {
            options.Items.Clear();
            // Refilling the list on each keystroke discards the current selection.
            foreach (var choice in CoreCatalogUi.ParentChoices(endpointChoices, query.Text))
                options.Items.Add(new ComboBoxItem { Content = choice.Item2, Tag = choice.Item1 });
        }
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(query);
        panel.Children.Add(options);
        panel.Children.Add(new TextBlock { Text = "Показано до 50 результатов. Уточните поиск.", TextWrapping = TextWrapping.Wrap });
        query.TextChanged += (_, __) => Refresh();
        Refresh();
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Выберите: " + CoreCatalogUi.Label(key), Content = panel, PrimaryButtonText = "Выбрать", CloseButtonText = "Назад" };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await Guard(v, ct);
        // Closing with the primary button but no selected item does nothing.
        if (options.SelectedItem is not ComboBoxItem item) return;
        var selectedId = (string)item.Tag;
        var fresh = await Services.Catalog.RefreshAsync(captured, ct);
        var current = await Guard(v, ct);
        // The choice is rejected with an error unless the page is still current, the buffer and
        // form are unchanged, the same draft is still open, unfrozen and not a restore, write
        // access remains, and the chosen id is still offered by a second fresh refresh.
        if (capturedDraft == null || capturedBuffer == null || !CoreCatalogUi.CanAcceptSelection(Current(v),
            ReferenceEquals(buffer, capturedBuffer), ReferenceEquals(form, capturedForm),
            draft != null && draft.Original.Family == capturedDraft.Original.Family &&
            draft.Original.Id == capturedDraft.Original.Id && draft.FrozenCommandId == null &&
            draft.RestoreFromArchive == null, CoreCatalogUi.CanWrite(current, capturedDraft.Original.Family),
            CoreCatalogUi.EndpointChoices(key, fresh, capturedForm!).Any(x => x.Item1 == selectedId)))
            throw new CoreApiException("catalog_parent_unavailable");
        // Labels are reindexed from the fresh data before the callback, so the callback's
        // ParentName call sees the current name.
        Index(fresh); chosen(selectedId);
    }

    /// <summary>
    /// Unknown categories are passed as null with the known flag false, leaving the decision to
    /// ShowsInitialQuantity together with the draft's version.
    /// </summary>
    private void UpdateInitialQuantity()
    {
        if (initialQuantityPanel == null || draft == null) return;
        var categoryId = form?.Fields.GetValueOrDefault(CoreCatalogKey.CategoryId)?.Text;
        var tracked = categoryId != null && categoryTracked.ContainsKey(categoryId);
        initialQuantityPanel.Visibility = CoreCatalogUi.ShowsInitialQuantity(draft.Original.Version,
            tracked ? categoryTracked[categoryId!] : null, tracked) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the lookup maps from one catalog refresh; products and subcategories refer to
    /// categories by local id, which is translated here to the category's server id.
    /// </summary>
    private void Index(CoreCatalogDetailsSnapshot data)
    {
        categoryLabels.Clear(); groupLabels.Clear(); productLabels.Clear(); subcategoryLabels.Clear();
        productCategories.Clear(); subcategoryCategories.Clear();
        foreach (var item in data.Categories) { categoryLabels[item.Record.ServerId] = item.Name; categoryTracked[item.Record.ServerId] = item.StockTracked; }
        foreach (var item in data.SizeGroups) groupLabels[item.Record.ServerId] = item.Name;
        foreach (var p in data.Products)
        {
            productLabels[p.Record.ServerId] = p.Name;
            // Single throws if a product's category is missing or matched more than once in the
            // same data, which fails the whole indexing step.
            productCategories[p.Record.ServerId] = data.Categories.Single(c => c.Record.LocalId == p.CategoryId).Record.ServerId;
        }
        foreach (var p in data.Subcategories)
        {
            subcategoryLabels[p.Record.ServerId] = p.Name;
            subcategoryCategories[p.Record.ServerId] = data.Categories.Single(c => c.Record.LocalId == p.CategoryId).Record.ServerId;
        }
        UpdateInitialQuantity();
    }

    /// <summary>
    /// Reads the initial quantity only for a Put while the quantity box is visible; unparsable text
    /// stops the send with a message.
    /// </summary>
    private async Task Send(CoreSnapshot s, CoreCatalogDraftView view, CoreCatalogOperation operation, long v, CancellationToken ct)
    {
        decimal? initialQuantity = null;
        if (operation == CoreCatalogOperation.Put && initialQuantityPanel?.Visibility == Visibility.Visible
            && !CoreCatalogUi.TryParseInitialQuantity(initialQuantityBox?.Text, out initialQuantity))
        {
            status.Text = "Количество на складе: введите число не меньше 0."; return;
        }
        CoreCatalogStoredCommand command;
        try
        {
            // Freezing stores the draft as a command with a new random command id and the chosen
            // operation; an API rejection leaves the draft editable and shows the error.
            command = await Services.CatalogEditor.FreezeAsync(s, view.Original.Family, view.Original.Id, view.Revision, Guid.NewGuid().ToString(), operation, ct, initialQuantity);
        }
        catch (CoreApiException ex)
        {
            await Guard(v, ct); status.Text = "Проверьте поля. " + CoreCatalogUi.Error(ex); return;
        }
        await Guard(v, ct);
        // The draft is frozen now, so the buffer is dropped and later loads do not save over it.
        buffer = null;
        try
        {
            // The first execution asks for neither retry nor cancel; cancellation propagates,
            // while any other failure reloads the page with a notice that the outcome is not yet
            // known.
            var result = await Services.CatalogCommands.ExecuteAsync(s, command.Command.CommandId, false, false, ct);
            await Guard(v, ct); await Result(s, result, v, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            await Guard(v, ct);
            await ReloadNotice("Результат пока неизвестен. Проверьте сохранённую попытку.", v, ct);
        }
    }

    /// <summary>
    /// Prepared commands can be sent again with write access; other unresolved states can only be
    /// checked, an unknown state can also be retried unchanged, and stopping the attempt is always
    /// offered.
    /// </summary>
    private void Recovery(CoreSnapshot s, CoreCatalogStoredCommand command, long v, CancellationToken ct)
    {
        Button(command.State == CoreCatalogStoredState.Prepared ? "Отправить сохранённые изменения" : "Проверить результат", () => Run(false), command.State != CoreCatalogStoredState.Prepared || CoreCatalogUi.CanWrite(s, command.Command.Family));
        if (command.State == CoreCatalogStoredState.Unknown) Button("Повторить без изменений", () => Run(true), CoreCatalogUi.CanWrite(s, command.Command.Family));
        Button("Прекратить попытку", () => Run(false, true));
        async Task Run(bool retry, bool cancel = false)
        {
            if (buffer != null) await buffer.FlushAsync();
            await Guard(v, ct);
            // Only stopping asks for confirmation, and declining leaves the command untouched.
            if (cancel && !await Confirm("Прекратить попытку?", "Если изменения уже сохранены, они останутся сохранёнными. Это действие не отменяет сохранённые изменения.")) return;
            var result = await Services.CatalogCommands.ExecuteAsync(s, command.Command.CommandId, retry, cancel, ct);
            await Guard(v, ct); await Result(s, result, v, ct);
        }
    }

    /// <summary>
    /// For applied commands the notice comes from a readback of the confirmed result; the page then
    /// returns to the saved changes list with that notice.
    /// </summary>
    private async Task Result(CoreSnapshot s, CoreCatalogStoredCommand result, long v, CancellationToken ct)
    {
        var notice = CoreCatalogUi.State(result.State);
        if (result.State == CoreCatalogStoredState.Applied)
            notice = await CoreCatalogUi.AppliedNoticeAsync(() => Services.CatalogEditor.ReadbackAsync(s, result.Command.CommandId, ct), () => Guard(v, ct));
        buffer = null;
        await ReloadNotice(notice, v, ct, route! with { Mode = "saved", Id = null });
    }

    private string CategoryName(string id) => ParentName(CoreCatalogKey.CategoryId, id);
    /// <summary>
    /// Picks the label map by key: group, product-like keys and subcategory have their own maps,
    /// and every other key, including category, uses the category labels.
    /// </summary>
    private string ParentName(CoreCatalogKey key, string id) => CoreCatalogUi.ParentLabel(key, id, key switch
    {
        CoreCatalogKey.GroupId => groupLabels,
        CoreCatalogKey.ProductId or CoreCatalogKey.ParentProductId or CoreCatalogKey.ChildProductId => productLabels,
        CoreCatalogKey.SubcategoryId => subcategoryLabels,
        _ => categoryLabels,
    });

    /// <summary>
    /// Runs unawaited; it updates the label only if the field still holds the same id after the
    /// refresh, and swallows all failures, leaving the label as first drawn.
    /// </summary>
    private async Task RefreshParentLabel(CoreCatalogKey key, TextBlock label, string id, long v,
        CancellationToken ct, Action? refreshed = null)
    {
        try
        {
            var current = route!.Context;
            var data = await Services.Catalog.RefreshAsync(current, ct);
            await Guard(v, ct);
            if (form?.Fields.GetValueOrDefault(key)?.Text != id) return;
            Index(data);
            label.Text = CoreCatalogUi.Label(key) + ": " + ParentName(key, id);
            refreshed?.Invoke();
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// Load increments the generation once when its flush succeeds, so the expected value is the
    /// current one plus one; if Load returned early or the route changed again, the notice is not
    /// shown.
    /// </summary>
    private async Task ReloadNotice(string message, long v, CancellationToken ct, CoreCatalogNavigation? target = null)
    {
        await Guard(v, ct); var captured = target ?? route!;
        route = captured; var expected = generation + 1;
        await Load();
        if (Current(expected) && route == captured) status.Text = message;
    }

    /// <summary>
    /// Shows the readback notice for an applied command without reloading the page.
    /// </summary>
    private async Task Readback(CoreSnapshot s, string id, long v, CancellationToken ct)
    {
        var message = await CoreCatalogUi.AppliedNoticeAsync(() => Services.CatalogEditor.ReadbackAsync(s, id, ct), () => Guard(v, ct));
        await Guard(v, ct); status.Text = message;
    }
}
