/*
 * Builds, entirely in code, a WinUI page for browsing a shared knowledge base of categories,
 * folders, articles, contacts, places and test questions, and lets users with edit rights add,
 * change or delete records through dialogs. Navigation supplies a presentation context. Load reads
 * a session snapshot, validates it against that context, then fetches the knowledge snapshot, edit
 * rights and any pending write, and finally Render rebuilds the list from the category, folder,
 * article and contacts fields. Every async path shares the generation counter, the active flag and
 * the stop token, and after each await it checks them so that results from a superseded load or
 * navigation are dropped. While a write command is unresolved, every add, edit and delete button
 * is disabled and only a retry is offered.
 */
using System.Text.Json.Nodes;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;

namespace FuneralCRM.WinUI;

public sealed partial class CoreKnowledgePage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Shown when a save or delete fails and the write store still reports the command as pending,
    /// asking the user to repeat it with unchanged data.
    /// </summary>
    const string PendingMessage = "Результат исходного изменения не подтверждён. Исходная команда сохранена. Повторите её без изменения данных; если ошибка повторяется, обратитесь в поддержку.";
    (CoreSnapshot Scope, CoreKnowledgeDraft Draft, bool Delete)? unresolved;

    App App => (App)Microsoft.UI.Xaml.Application.Current;
    /// <summary>
    /// root holds the back button, title, subtitle, status, search row, list and footer, and Load
    /// rebuilds it each time. Render clears and refills only list.
    /// </summary>
    readonly StackPanel root;
    readonly StackPanel list;
    readonly TextBlock status;
    readonly TextBlock title;
    readonly TextBlock subtitle;
    readonly TextBox search;
    /// <summary>
    /// Taken from the navigation parameter. Load and the editors validate each fresh session
    /// snapshot against it, and a load whose captured context no longer matches is discarded.
    /// </summary>
    PresentationContext? context;
    CoreKnowledgeSnapshot? kb;
    /// <summary>
    /// Cancellation source for the current load and for every write started from it. Each Load
    /// replaces it, and Clear cancels it and releases it.
    /// </summary>
    CancellationTokenSource? stop;
    /// <summary>
    /// Clear and every Load increment this. Async work records the value when it starts and ignores
    /// its own result once the value has changed. For example, a load that started at 5 drops its
    /// data if Refresh has raised the counter to 6 in the meantime.
    /// </summary>
    long generation;
    /// <summary>
    /// True only between OnNavigatedTo and the next Clear. Render draws nothing while it is false,
    /// and every editor callback checks it before touching the UI.
    /// </summary>
    bool active;
    /// <summary>
    /// The open editor dialog and its activity tracker. Clear invalidates the tracker so late
    /// completions stop applying, then hides the dialog.
    /// </summary>
    ContentDialog? editorDialog;
    CoreKnowledgeEditorActivity? editorActivity;
    /// <summary>
    /// Navigation state read by Render and GoBack. An open article takes precedence, then search
    /// text, then the contacts view, then a category with an optional folder. Render resets any id
    /// that is missing from kb to null.
    /// </summary>
    string? category;
    string? folder;
    string? article;
    bool contacts;
    /// <summary>
    /// Result of CanEditAsync for the loaded snapshot. It decides whether every action row built by
    /// AddActions and EditActions is visible.
    /// </summary>
    bool canEdit;
    CoreKnowledgeWrites? writes;

    /// <summary>
    /// Raised by GoBack only when no article, folder, category or contacts view is open, which
    /// leaves navigating away to the host.
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Creates the fixed controls once. The same root, list, header and search controls are reused
    /// across navigations, and the page content is a scroll viewer that wraps root.
    /// </summary>
    public CoreKnowledgePage()
    {
        root = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        list = new StackPanel { Spacing = 10 };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title = new();
        subtitle = new TextBlock { Opacity = .7, TextWrapping = TextWrapping.Wrap };
        search = new TextBox { PlaceholderText = "Поиск по статьям и контактам", MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        Content = new ScrollViewer { Content = root };
        // Unloading also clears the page, so async results arriving after the page leaves the tree
        // find the generation changed and active false.
        Unloaded += (_, _) => Clear();
        // Every keystroke re-renders from the cached kb. No network call is made while searching.
        search.TextChanged += (_, _) => Render();
    }

    /// <summary>
    /// Puts the page into an inert state. It stops the editor, raises the generation and cancels
    /// stop, so every running load or write treats itself as stale, then empties the navigation
    /// fields and the visible controls. It runs on navigation in, on navigation out and on unload.
    /// </summary>
    void Clear()
    {
        editorActivity?.Invalidate();
        editorActivity = null;
        editorDialog?.Hide();
        editorDialog = null;
        active = false;
        // Raising the counter makes every epoch or version captured by pending async work stale at
        // once.
        generation++;
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        context = null;
        kb = null;
        category = folder = article = null;
        contacts = false;
        root.Children.Clear();
        list.Children.Clear();
        status.Text = "";
        search.Text = "";
    }

    /// <summary>
    /// Clears anything left from a previous visit before taking the new context. A parameter that
    /// is not a PresentationContext leaves the page empty, and no load starts.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Clear();
        context = e.Parameter as PresentationContext;
        active = true;
        // The load is not awaited. Load catches its own failures and shows them in status.
        if (context is not null) _ = Load();
    }

    /// <summary>
    /// Clearing before the base call means async completions that arrive after leaving find the
    /// page inactive.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Rebuilds the whole page. It cancels the previous load, takes a new generation number and
    /// shows a loading header. It then reads a session snapshot, validates it, and reads the
    /// knowledge data, edit rights and any pending write. Last, it lays out the search row and
    /// calls Render. A check after each await stops a superseded load from writing anything, and a
    /// failure shows a retry button.
    /// </summary>
    async Task Load()
    {
        // Only the newest load holds a live token. The previous one is cancelled so its awaits end
        // with OperationCanceledException.
        stop?.Cancel(); stop?.Dispose(); stop = new CancellationTokenSource();
        var ct = stop.Token;
        // version identifies this load. If Clear or another Load runs during an await, generation
        // no longer equals version and this load stops.
        var version = ++generation;
        kb = null;
        list.Children.Clear();
        root.Children.Clear();
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => GoBack();
        root.Children.Add(back);
        title.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"];
        root.Children.Add(title);
        root.Children.Add(subtitle);
        root.Children.Add(status);
        status.Text = "Загружаем базу знаний…";
        title.Text = "База знаний";
        subtitle.Text = "";
        // The context is captured so the check below can notice a different navigation parameter
        // arriving while data was being read.
        var captured = context!;
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            // The snapshot must match the navigation context before any knowledge data is read. A
            // non-cancellation exception from here ends in the generic catch and shows the load
            // error.
            captured.Validate(snapshot);
            var source = new CoreKnowledgeSource(App.CoreClient, App.CoreIds);
            var next = await source.ReadAsync(snapshot, ct);
            // A cancelled token counts as cancellation even when ReadAsync has already returned.
            ct.ThrowIfCancellationRequested();
            // kb is assigned only after this check, so a stale result never replaces the data of a
            // newer load.
            if (!active || generation != version || captured != context) return;
            kb = next;
            writes = App.CoreKnowledgeWrites;
            canEdit = await writes.CanEditAsync(snapshot, ct);
            captured.Validate(snapshot);
            if (!active || generation != version) return;
            // A pending command is stored together with the snapshot it was read under, so
            // RetryPending can require the same scope and cache stamp later.
            var pending = await writes.PendingAsync(snapshot, ct);
            if (!active || generation != version) return;
            unresolved = pending is null ? null : (snapshot, pending.Draft, pending.Delete);
            status.Text = pending is null ? "" : "Есть неподтверждённое изменение. Повторите его перед другими правками.";
            // Refresh starts a completely new Load, which cancels this load's token and rebuilds
            // root.
            var refresh = new Button { Content = "Обновить" }; refresh.Click += async (_, _) => await Load();
            // search is a single reused TextBox, so the next line first detaches it from whatever
            // row held it; a XAML element can have only one parent.
            var searchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            (search.Parent as Panel)?.Children.Remove(search);
            searchRow.Children.Add(search); searchRow.Children.Add(refresh);
            root.Children.Add(searchRow);
            root.Children.Add(list);
            root.Children.Add(new TextBlock { Text = "База знаний общая для всех организаций. Сохранённые изменения доступны всем организациям. Тесты и отметки о прочтении — в мобильном приложении.", TextWrapping = TextWrapping.Wrap, Opacity = .7, FontSize = 12 });
            // The first render happens only after the list has been placed back into root.
            Render();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Only the load that is still current reports its failure. A superseded load stays
            // silent.
            if (active && generation == version)
            {
                kb = null;
                status.Text = "Не удалось загрузить базу знаний. Проверьте подключение и доступ.";
                var retry = new Button { Content = "Повторить" }; retry.Click += async (_, e) => await Load();
                root.Children.Add(retry);
            }
        }
    }

    /// <summary>
    /// Steps back one level. An open article closes first. Then the view climbs from a folder to
    /// its parent folder, and a null parent returns to the category root. Then the category or
    /// contacts view is left, and only at the top is BackRequested raised. For example, with an
    /// article open inside folder B, whose parent is A, four presses clear the article, set folder
    /// to A, set it to null, and finally clear the category.
    /// </summary>
    void GoBack()
    {
        if (article is not null) { article = null; Render(); return; }
        if (folder is not null && kb is not null)
        {
            // If the folder id is not found, cur is null and folder becomes null, which returns to
            // the category root.
            var cur = kb.Folders.FirstOrDefault(f => f.Id == folder);
            folder = cur?.ParentFolderId;
            Render(); return;
        }
        if (category is not null || contacts) { category = null; contacts = false; Render(); return; }
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Looks up a theme brush by key in the application resources and casts it to Brush.
    /// </summary>
    static Brush Res(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Wraps content in a bordered card. When onTap is given, the card becomes focusable and opens
    /// on tap, Enter or Space, so it can also be reached by keyboard.
    /// </summary>
    static Border Card(UIElement child, Action? onTap = null)
    {
        var border = new Border
        {
            Child = child, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = Res("CardStrokeColorDefaultBrush"), Background = Res("CardBackgroundFillColorDefaultBrush")
        };
        if (onTap is not null)
        {
            border.Tapped += (_, _) => onTap();
            border.IsTabStop = true;
            border.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space) onTap(); };
        }
        return border;
    }

    static TextBlock Line(string text, double opacity = 1, int size = 14) => new()
    { Text = text, Opacity = opacity, FontSize = size, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Builds a 132-pixel-high tile. A packaged JPEG fills it, a white gradient runs from left to
    /// right, the dark name and subtitle sit at the bottom left, and an icon sits on the right.
    /// Tap, Enter or Space call open.
    /// </summary>
    Border CategoryTile(string name, string sub, string image, Action open)
    {
        var grid = new Grid { Height = 132 };
        // image is a file name without extension. It resolves to a JPEG under the package's
        // Knowledge assets folder.
        grid.Children.Add(new Rectangle
        {
            Fill = new ImageBrush { ImageSource = new BitmapImage(new Uri("ms-appx:///Assets/Knowledge/" + image + ".jpg")), Stretch = Stretch.UniformToFill }
        });
        var fade = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 0) };
        // The white overlay's alpha falls from 245 at the left edge through 194 at 45% and 61 at
        // 75% to 0 at the right edge. The left, text side stays nearly opaque, and at 45% the
        // overlay is about 76% opaque (194 of 255).
        foreach (var (offset, alpha) in new[] { (0d, 245), (.45, 194), (.75, 61), (1d, 0) })
            fade.GradientStops.Add(new GradientStop { Offset = offset, Color = ColorHelper.FromArgb((byte)alpha, 255, 255, 255) });
        grid.Children.Add(new Rectangle { Fill = fade });
        var ink = new SolidColorBrush(ColorHelper.FromArgb(255, 18, 32, 52));
        // The right margin of 72 keeps the trimmed text clear of the icon, which sits 20 pixels
        // from the right edge.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 72, 14), Spacing = 2 };
        text.Children.Add(new TextBlock { Text = name, FontFamily = new FontFamily("Georgia"), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = ink, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 14, Foreground = ink, Opacity = .82, TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(text);
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE76C", FontSize = 14, Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0)
        });
        var tile = new Border { Child = grid, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), BorderBrush = Res("CardStrokeColorDefaultBrush") };
        // Gives screen readers the category name, because the tile's content is a composed picture
        // rather than a button.
        AutomationProperties.SetName(tile, name);
        tile.IsTabStop = true;
        tile.Tapped += (_, _) => open();
        tile.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space) open(); };
        return tile;
    }

    /// <summary>
    /// Builds a row of add buttons, one per record kind, shown only with edit rights. When called
    /// with no kinds, it shows the retry button for the unresolved command instead; this is how
    /// Render places the retry at the top of the list. With kinds, every add button is disabled
    /// while a command is unresolved. With no kinds and nothing unresolved, the row is empty.
    /// </summary>
    StackPanel AddActions(params string[] kinds)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed };
        // The pattern copies the nullable tuple at build time, so the retry button replays the
        // command that was current when the list was drawn.
        if (kinds.Length == 0 && unresolved is var pending && pending is not null)
        {
            var retry = new Button { Content = "Повторить неподтверждённое изменение" };
            retry.Click += async (_, _) => await RetryPending(retry, pending.Value);
            actions.Children.Add(retry);
        }
        foreach (var kind in kinds)
        {
            var add = new Button { Content = "Добавить: " + CoreKnowledgeEditing.Title(kind), IsEnabled = unresolved is null };
            // New receives the category, folder and article ids the user is currently viewing.
            add.Click += async (_, _) => await Edit(CoreKnowledgeEditing.New(kind, category, folder, article));
            actions.Children.Add(add);
        }
        return actions;
    }

    /// <summary>
    /// Replays the recorded save or delete against a fresh session snapshot. It proceeds only if
    /// that snapshot has the same scope and cache stamp as the one the command was recorded under;
    /// otherwise it throws scope_mismatch, which EditError shows as its generic message. On success
    /// it clears unresolved and reloads. On failure it rereads the pending command, so the status
    /// text and buttons show whether one is still outstanding.
    /// </summary>
    async Task RetryPending(Microsoft.UI.Xaml.Controls.Button button, (CoreSnapshot Scope, CoreKnowledgeDraft Draft, bool Delete) pending)
    {
        var epoch = generation;
        var activity = editorActivity = new CoreKnowledgeEditorActivity();
        var ticket = 0L;
        // Each call creates a fresh tracker and ticket. If a mutation cannot begin, the method
        // returns without disabling the button.
        if (!activity.TryBeginMutation(out ticket)) return;
        button.IsEnabled = false;
        CoreSnapshot? current = null;
        // A result counts only while the ticket is current, the page is active in the same
        // generation, and the snapshot was obtained and has not expired.
        bool Applies() => activity.CanApplyMutation(ticket) && active && generation == epoch && current is not null
            && !current.Lifetime.IsCancellationRequested;
        try
        {
            current = await EditorScope();
            EditorGuard(current, epoch);
            if (current.Scope != pending.Scope.Scope || current.CacheStamp != pending.Scope.CacheStamp)
                throw new CoreApiException("scope_mismatch", null);
            if (pending.Delete)
                await writes!.DeleteAsync(current, pending.Draft, stop!.Token);
            else
                await writes!.SaveAsync(current, pending.Draft, stop!.Token);
            // The guard runs again after the write, because the page may have been left or
            // reloaded while it was in flight.
            EditorGuard(current, epoch);
            if (!Applies()) return;
            unresolved = null;
            // The mutation ends before reloading. Load raises generation, so in the finally block
            // Applies is false and the tracker is only invalidated; Load rebuilds the button
            // anyway.
            activity.EndMutation(ticket);
            await Load();
        }
        catch (Exception error)
        {
            // Errors that arrive after the page has moved on are ignored.
            if (!Applies()) return;
            status.Text = EditError(error);
            try
            {
                // current is non-null here, because Applies above returned false whenever
                // EditorScope had failed.
                var form = await writes!.PendingAsync(current!, stop!.Token);
                if (!Applies()) return;
                unresolved = form is null ? null : (current!, form.Draft, form.Delete);
                if (form is not null) status.Text = PendingMessage;
                // Rendering again refreshes the retry row and the enabled state of the add, edit
                // and delete buttons to match the new unresolved value.
                Render();
            }
            catch { }
        }
        finally
        {
            // The button is re-enabled only while this attempt is still current and the tracker
            // accepts its ticket. Otherwise the tracker is invalidated so that nothing later
            // applies.
            if (Applies() && activity.EndMutation(ticket)) button.IsEnabled = true; else activity.Invalidate();
        }
    }

    /// <summary>
    /// Returns a fresh session snapshot validated against the context. It throws
    /// OperationCanceledException when the page is inactive, which each caller's silent
    /// cancellation catch absorbs.
    /// </summary>
    async Task<CoreSnapshot> EditorScope()
    {
        if (!active || context is null || stop is null) throw new OperationCanceledException();
        var snapshot = await App.CoreClient.Session.SnapshotAsync(stop.Token);
        context.Validate(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Called after each await in the editors. It throws cancellation when the page was left, the
    /// generation changed, the snapshot's lifetime ended or the page token was cancelled, and it
    /// revalidates the snapshot against the current context.
    /// </summary>
    void EditorGuard(CoreSnapshot scope, long epoch)
    {
        if (!active || generation != epoch || context is null || stop is null) throw new OperationCanceledException();
        context.Validate(scope); scope.Lifetime.ThrowIfCancellationRequested(); stop.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Maps CoreApiException codes to user messages. Unknown codes and any other exception get the
    /// same generic message. Several codes are raised locally: answer_required and
    /// invalid_sort_order by the field readers, invalid_files by the 20-file cap, and
    /// invalid_upload and scope_mismatch, which both fall through to the generic text.
    /// </summary>
    static string EditError(Exception error) => error is CoreApiException api ? api.Code switch
    {
        "version_conflict" or "conflict" => "Запись уже изменена. Ваши поля сохранены в форме. Закройте её, обновите список и повторите изменение актуальной записи.",
        "knowledge_edit_forbidden" or "forbidden" => "Нет права изменять общую базу знаний.",
        "knowledge_name_required" => "Заполните название или текст вопроса, не более 256 символов.",
        "category_required" => "Выберите раздел.",
        "invalid_sort_order" => "Порядок должен быть целым числом от −1000000 до 1000000.",
        "invalid_phone" => "Укажите до 10 номеров в международном формате, каждый с новой строки, например +375291234567.",
        "invalid_video_url" => "Для видео нужна полная ссылка HTTPS без логина и пароля.",
        "answer_required" => "Заполните варианты и выберите правильный ответ либо введите текст ответа.",
        "parent_immutable" => "При редактировании нельзя менять исходный раздел или статью.",
        "knowledge_command_corrupt" => "Не удалось прочитать защищённую незавершённую команду. Она сохранена; новые изменения не отправлены. Обратитесь в поддержку.",
        "knowledge_pending_changed" => "Результат предыдущего сохранения неизвестен. Повторите исходную команду без изменения полей.",
        "invalid_version" => "У записи нет актуальной версии. Обновите список.",
        "invalid_knowledge_record" or "knowledge_text_too_long" or "invalid_files" => "Проверьте обязательные поля, длину текста и вложения.",
        _ => "Не удалось подтвердить сохранение. Проверьте соединение и повторите ту же команду."
    } : "Не удалось подтвердить сохранение. Проверьте соединение и повторите ту же команду.";

    /// <summary>
    /// Builds Edit and Delete buttons bound to one draft. They are hidden without edit rights and
    /// disabled while a command is unresolved.
    /// </summary>
    StackPanel EditActions(CoreKnowledgeDraft draft)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed };
        var edit = new Button { Content = "Изменить", IsEnabled = unresolved is null };
        var remove = new Button { Content = "Удалить", IsEnabled = unresolved is null };
        actions.Children.Add(edit); actions.Children.Add(remove);
        edit.Click += async (_, _) => await Edit(draft);
        remove.Click += async (_, _) => await Remove(draft);
        return actions;
    }

    /// <summary>
    /// Opens a modal editor on a copy of the draft. Each field builder adds a control and a reader
    /// closure, and the readers copy control values into the draft's JSON data only when Save is
    /// pressed. Save validates and freezes a copy, so retrying after an uncertain result resends
    /// exactly that command. A failed save keeps the dialog open, and a successful one closes it
    /// and reloads.
    /// </summary>
    async Task Edit(CoreKnowledgeDraft original)
    {
        try
        {
            var epoch = generation;
            var scope = await EditorScope();
            EditorGuard(scope, epoch);
            // Edits go to a copy, so cancelling leaves the original draft shown on the page
            // untouched. Data is required to be non-null.
            var draft = original.Copy(); var data = draft.Data!;
            var fields = new StackPanel { Spacing = 10, MinWidth = 450, MaxWidth = 620 };
            fields.Children.Add(new TextBlock { Text = "Общая база всех организаций", Opacity = .7, TextWrapping = TextWrapping.Wrap });
            var readers = new List<Action>();
            // Every input control registers here, so an upload or save can disable all of them and
            // later restore each one's previous state.
            var inputs = new List<Control>();
            var activity = editorActivity = new CoreKnowledgeEditorActivity();
            ContentDialog? dialog = null;
            // Holds the linked token source of the running upload, so closing the dialog can
            // cancel it.
            CancellationTokenSource? uploadStop = null;
            // Adds a text box bound to data[key]. Its reader writes only when the text differs
            // from the current value, so an untouched field keeps its original JSON value. A
            // changed field that is blank or whitespace is stored as null.
            TextBox Text(string key, string label, bool multiline = false, int max = 2000)
            {
                var box = new TextBox
                {
                    Header = label, Text = CoreKnowledgeEditing.Text(data, key) ?? "",
                    AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MaxLength = max, MinHeight = multiline ? 80 : 0
                };
                fields.Children.Add(box); inputs.Add(box);
                readers.Add(() => {
                    if (box.Text != (CoreKnowledgeEditing.Text(data, key) ?? "")) data[key] = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text;
                });
                return box;
            }
            // Adds a combo box of choices, with a leading "not selected" item whose id is empty
            // when optional. If the current value is not among the choices, a placeholder item
            // keeps it selected instead of silently dropping the link. The reader stores the
            // selected id, and null for the empty id or no selection.
            ComboBox Combo(string key, string label, IEnumerable<(string Id, string Name)> choices, bool optional = false, bool locked = false)
            {
                var box = new ComboBox { Header = label, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !locked };
                var values = choices.ToList(); if (optional) values.Insert(0, ("", "Не выбрано"));
                var selected = CoreKnowledgeEditing.Text(data, key) ?? "";
                if (selected.Length > 0 && !values.Any(v => v.Id == selected))
                    values.Add((selected, "Текущая связь (недоступна)"));
                foreach (var value in values) box.Items.Add(new ComboBoxItem { Content = value.Name, Tag = value.Id });
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(v => (string?)v.Tag == selected);
                fields.Children.Add(box); inputs.Add(box);
                readers.Add(() => {
                    var value = (box.SelectedItem as ComboBoxItem)?.Tag as string; data[key] = string.IsNullOrEmpty(value) ? null : value;
                });
                return box;
            }
            // The main field key depends on the kind: title for articles, question for questions
            // (multiline), and name for everything else. Each is limited to 256 characters.
            Text(draft.Kind == "articles" ? "title" : draft.Kind == "questions" ? "question" : "name", draft.Kind == "questions" ? "Вопрос" : "Название", draft.Kind == "questions", 256);
            if (draft.Kind == "categories")
            {
                Text("icon", "Значок (имя символа)", false, 100);
                Combo("targetRole", "Для какой роли", new[] { "OWNER", "ADMIN", "AGENT", "EMPLOYEE", "WORKER", "SELLER", "MANAGER" }.Select(r => (r, r switch { "OWNER" => "Владелец", "ADMIN" => "Администратор", "MANAGER" => "Менеджер", "AGENT" => "Агент", "EMPLOYEE" => "Сотрудник", "WORKER" => "Рабочий", _ => "Продавец" })), true);
            }
            if (draft.Kind is "folders" or "articles" or "contacts" or "places")
            {
                // The category is optional only for contacts and is locked when editing an
                // existing record.
                var categoryBox = Combo("categoryId", "Раздел",
                    kb!.Categories.Select(c => (c.Id, c.Name)), draft.Kind == "contacts", !draft.IsNew);
                var parentKey = draft.Kind == "folders" ? "parentFolderId" : "folderId";
                // Folder choices are filtered by the category held in data when the dialog opens,
                // and the record itself is excluded so a folder cannot be chosen as its own
                // parent.
                var parent = Combo(parentKey, draft.Kind == "folders" ? "Родительская папка" : "Папка",
                    kb!.Folders.Where(f => f.CategoryId == (CoreKnowledgeEditing.Text(data, "categoryId")) && f.Id != draft.Id).Select(f => (f.Id, f.Name)), true);
                // Changing the category of a new record rebuilds the folder list and resets it to
                // "not selected", so a folder from the previous category cannot stay selected.
                categoryBox.SelectionChanged += (_, _) => {
                    if (!draft.IsNew) return;
                    var id = (categoryBox.SelectedItem as ComboBoxItem)?.Tag as string;
                    parent.Items.Clear(); parent.Items.Add(new ComboBoxItem { Content = "Не выбрано", Tag = "" });
                    foreach (var f in kb!.Folders.Where(f => f.CategoryId == id && f.Id != draft.Id))
                        parent.Items.Add(new ComboBoxItem { Content = f.Name, Tag = f.Id });
                    parent.SelectedIndex = 0;
                };
            }
            if (draft.Kind == "articles")
            {
                Combo("type", "Тип материала", CoreKnowledgeEditing.ArticleTypes.Select(t => (t, CoreKnowledgeRules.ArticleType(t))));
                Text("content", "Текст", true, 100000);
                Text("videoUrl", "Ссылка на видео (HTTPS)", false, 2048);
                Text("phone", "Телефоны, каждый с новой строки", true, 170);
                var training = new CheckBox { Content = "Обучающий материал", IsChecked = data["isTraining"]?.GetValue<bool>() ?? false };
                fields.Children.Add(training); inputs.Add(training); readers.Add(() => data["isTraining"] = training.IsChecked ?? false);
                var attachments = new StackPanel { Spacing = 6 };
                fields.Children.Add(attachments);
                var upload = new Button { Content = "Прикрепить PNG, JPEG или PDF" }; fields.Children.Add(upload); inputs.Add(upload);
                // Rebuilds the attachment rows from data["fileIds"], which must already hold a
                // JSON array for articles. Rows are numbered by position, and removing one deletes
                // the first matching id and redraws.
                void RenderFiles()
                {
                    attachments.Children.Clear();
                    foreach (var node in (JsonArray)data["fileIds"]!)
                    {
                        var id = node!.GetValue<string>();
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                        row.Children.Add(new TextBlock { Text = "Вложение " + (attachments.Children.Count + 1) });
                        var remove = new Button { Content = "Убрать из материала" };
                        remove.Click += (_, _) => { var a = (JsonArray)data["fileIds"]!; a.Remove(a.First(x => x!.GetValue<string>() == id)); RenderFiles(); };
                        inputs.Add(remove); row.Children.Add(remove); attachments.Children.Add(row);
                    }
                }
                RenderFiles();
                // Uploads one file. It takes an upload ticket and disables every input and Save,
                // then enforces the 20-file cap. The user picks a PNG, JPEG or PDF, files of
                // 26,214,400 bytes or more are rejected, and the rest are read into memory and
                // uploaded. The returned id is added to fileIds; the article changes only when
                // saved.
                upload.Click += async (_, _) =>
                {
                    var ticket = 0L;
                    if (!activity.TryBeginUpload(out ticket)) return;
                    // The previous enabled states are recorded so that locked combos, such as the
                    // category of an existing record, stay locked afterwards.
                    var previous = inputs.ToDictionary(input => input, input => input.IsEnabled);
                    foreach (var input in inputs) input.IsEnabled = false;
                    dialog!.IsPrimaryButtonEnabled = false;
                    // The upload token is cancelled if either the page's stop token or the
                    // snapshot's lifetime ends. The Closing handler cancels it through uploadStop.
                    using var linked = uploadStop = CancellationTokenSource.CreateLinkedTokenSource(stop!.Token, scope.Lifetime);
                    try
                    {
                        EditorGuard(scope, epoch);
                        // With 20 ids already attached, the next upload is refused before the
                        // picker opens.
                        if (((JsonArray)data["fileIds"]!).Count >= 20) throw new CoreApiException("invalid_files", null);
                        var window = App.MainWindowInstance; if (window is null) return;
                        var picker = new FileOpenPicker(); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                        foreach (var pattern in new[] { ".png", ".jpg", ".jpeg", ".pdf" }) picker.FileTypeFilter.Add(pattern);
                        var file = await picker.PickSingleFileAsync();
                        EditorGuard(scope, epoch);
                        // A cancelled picker returns null. The guard runs first because the picker
                        // may stay open for a long time.
                        if (file is null || !activity.CanApplyUpload(ticket)) return;
                        // The comparison is greater-or-equal, so a file of exactly 26,214,400
                        // bytes is also rejected.
                        if ((await file.GetBasicPropertiesAsync()).Size >= 26_214_400UL) throw new CoreApiException("invalid_upload", null);
                        var buffer = await FileIO.ReadBufferAsync(file);
                        EditorGuard(scope, epoch);
                        if (!activity.CanApplyUpload(ticket)) return;
                        var bytes = new byte[(int)buffer.Length]; using var reader = DataReader.FromBuffer(buffer); reader.ReadBytes(bytes);
                        // The MIME type comes from the extension. Only .png and .pdf are matched
                        // explicitly, so the picker's .jpg and .jpeg both become image/jpeg.
                        var type = file.FileType.ToLowerInvariant() switch { ".png" => "image/png", ".pdf" => "application/pdf", _ => "image/jpeg" };
                        var response = await App.CoreClient.UploadKnowledgeFileAsync(scope, file.Name, type, bytes, linked.Token);
                        EditorGuard(scope, epoch);
                        if (!activity.CanApplyUpload(ticket)) return;
                        var array = (JsonArray)data["fileIds"]!; var id = response.GetProperty("id").GetString()!;
                        // An id that is already attached is not added twice.
                        if (!array.Any(x => x!.GetValue<string>() == id)) array.Add(id);
                        RenderFiles(); status.Text = "Файл загружен. Сохраните материал, чтобы прикрепить его.";
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception error) { if (activity.CanApplyUpload(ticket) && active && generation == epoch) status.Text = EditError(error); }
                    finally
                    {
                        uploadStop = null;
                        // Inputs and Save are restored only when the tracker accepts the end of
                        // this ticket. An invalidated dialog stays as it is.
                        if (activity.EndUpload(ticket))
                        {
                            foreach (var input in inputs) input.IsEnabled = previous.GetValueOrDefault(input, true);
                            dialog.IsPrimaryButtonEnabled = true;
                        }
                    }
                };
            }
            if (draft.Kind is "contacts" or "places")
            {
                if (draft.Kind == "contacts") Text("position", "Должность", false, 500);
                else { Text("address", "Адрес", true, 2000); Text("cabinet", "Кабинет", false, 500); Text("employeeName", "Сотрудник", false, 256); }
                Text("phone", "Телефоны, каждый с новой строки", true, 170);
                Text("note", "Примечание", true, 10000);
            }
            // A question needs an article, and the article link is locked when editing an existing
            // question.
            if (draft.Kind == "questions")
            {
                Combo("articleId", "Статья или тест", kb!.Articles.Select(a => (a.Id, a.Title)), false, !draft.IsNew);
                Combo("type", "Тип вопроса", CoreKnowledgeEditing.QuestionTypes.Select(t => (t, t switch { "SINGLE_CHOICE" => "Один ответ", "MULTI_CHOICE" => "Несколько вариантов", "TEXT_INPUT" => "Текстовый ответ", "TRUE_FALSE" => "Верно или неверно", "ORDERING" => "Порядок", _ => "Соответствие" })), false);
                var optionsPanel = new StackPanel { Spacing = 6 };
                fields.Children.Add(optionsPanel);
                // The current order of these boxes becomes the options array on save. Removing a
                // box drops it from the list.
                var optionBoxes = new List<TextBox>();
                void AddOption(string text)
                {
                    var row = new StackPanel { Spacing = 4 };
                    var box = new TextBox { Header = "Вариант ответа", Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000 };
                    optionBoxes.Add(box); inputs.Add(box);
                    row.Children.Add(box);
                    var remove = new Button { Content = "Удалить вариант" }; inputs.Add(remove);
                    remove.Click += (_, _) => { optionBoxes.Remove(box); optionsPanel.Children.Remove(row); };
                    row.Children.Add(remove);
                    optionsPanel.Children.Add(row);
                }
                foreach (var option in data["options"] as JsonArray ?? new JsonArray())
                    AddOption(option?.GetValue<string>() ?? "");
                var more = new Button { Content = "Добавить вариант ответа" }; fields.Children.Add(more); inputs.Add(more);
                // No more than 30 options can be added, which matches the NumberBox maximum below.
                more.Click += (_, _) => { if (optionBoxes.Count < 30) AddOption(""); };
                // correctIndex is zero-based in the data but shown one-based. A stored 2 displays
                // as 3, and a missing index displays as 1.
                var initialIndex = data["correctIndex"]?.GetValue<int>();
                var correct = new NumberBox { Header = "Номер правильного варианта (начиная с 1)", Minimum = 1, Maximum = 30, Value = (initialIndex ?? 0) + 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
                fields.Children.Add(correct); inputs.Add(correct);
                Text("correctText", "Правильный текстовый ответ", true, 2000);
                // On save, options are always rewritten from the boxes. correctIndex is written
                // only when the number changed, or when no index existed and the type is not
                // TEXT_INPUT. For example, a new single-choice question left at 1 gets 0, while an
                // untouched text-input question gets no index.
                readers.Add(() => {
                    data["options"] = new JsonArray(optionBoxes.Select(x => JsonValue.Create(x.Text)).ToArray());
                    if (correct.Value != (initialIndex ?? 0) + 1 || (initialIndex is null && CoreKnowledgeEditing.Text(data, "type") != "TEXT_INPUT"))
                    {
                        // A cleared NumberBox yields NaN, and a fraction such as 2.5 is not an
                        // integer. Both are reported as answer_required.
                        if (!double.IsFinite(correct.Value) || correct.Value != Math.Truncate(correct.Value))
                            throw new CoreApiException("answer_required", null);
                        data["correctIndex"] = (int)correct.Value - 1;
                    }
                });
            }
            // The sort order is parsed from the raw JSON text as a long. A missing or non-integer
            // value, such as 1.5, shows as 0. The range matches the message EditError gives for
            // invalid_sort_order.
            var order = new NumberBox { Header = "Порядок сортировки", Value = data["sortOrder"]?.ToJsonString() is { } o && long.TryParse(o, out var parsed) ? parsed : 0, Minimum = -1000000, Maximum = 1000000, SpinButtonPlacementMode=NumberBoxSpinButtonPlacementMode.Compact };
            fields.Children.Add(order); inputs.Add(order); readers.Add(() => {
                if (!double.IsFinite(order.Value) || order.Value != Math.Truncate(order.Value))
                    throw new CoreApiException("invalid_sort_order", null);
                data["sortOrder"] = (long)order.Value;
            });
            var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            fields.Children.Add(errorText);
            // The validated copy that was actually sent. Retries resend it unchanged, and it is
            // cleared when the store reports nothing pending.
            CoreKnowledgeDraft? frozen = null;
            dialog = editorDialog = new ContentDialog
            {
                Title = (draft.IsNew ? "Добавить: " : "Изменить: ") + CoreKnowledgeEditing.Title(draft.Kind),
                Content = new ScrollViewer { Content = fields, MaxHeight = 620 },
                PrimaryButtonText = "Сохранить", CloseButtonText = "Закрыть", DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            // Closing is refused while an upload or save is busy for the current page and
            // snapshot. Otherwise the tracker is invalidated and any running upload is cancelled.
            dialog.Closing += (_, args) => {
                if (activity.Busy && active && generation == epoch && !scope.Lifetime.IsCancellationRequested)
                {
                    args.Cancel = true;
                    status.Text = "Дождитесь завершения операции.";
                }
                else { activity.Invalidate(); uploadStop?.Cancel(); }
            };
            dialog.Closed += (_, _) => activity.Invalidate();
            // Save handler. A deferral makes the dialog wait for the async save, and setting
            // args.Cancel keeps the dialog open. A second click while saving is rejected.
            dialog.PrimaryButtonClick += async (_, args) => {
                var ticket = 0L;
                bool Applies() => activity.CanApplyMutation(ticket) && active && generation == epoch && !scope.Lifetime.IsCancellationRequested;
                if (!activity.TryBeginMutation(out ticket)) { args.Cancel = true; return; }
                var deferral = args.GetDeferral();
                bool submitted = true;
                dialog.IsPrimaryButtonEnabled = false;
                var previous = inputs.ToDictionary(input => input, input => input.IsEnabled);
                foreach (var input in inputs) input.IsEnabled = false;
                try
                {
                    EditorGuard(scope, epoch);
                    // Readers run and validation happens only on the first attempt. If a reader or
                    // Validate throws, frozen stays null, so the next click reads the fields
                    // again.
                    if (frozen is null)
                    {
                        foreach (var read in readers) read();
                        CoreKnowledgeEditing.Validate(draft);
                        frozen = draft.Copy();
                    }
                    await writes!.SaveAsync(scope, frozen, stop!.Token);
                    EditorGuard(scope, epoch);
                    // A success that arrives after the page moved on is turned into cancellation,
                    // which keeps the dialog open and only invalidates the tracker.
                    if (!Applies()) throw new OperationCanceledException();
                    unresolved = null;
                }
                catch (Exception error)
                {
                    args.Cancel = true;
                    if (!Applies()) { activity.Invalidate(); return; }
                    errorText.Text = EditError(error);
                    try
                    {
                    // After a failure, the store is asked whether the command is still pending,
                    // because the result on the server is unknown.
                    var form = await writes!.PendingAsync(scope, stop!.Token);
                    if (!Applies()) return;
                    unresolved = form is null ? null : (scope, form.Draft, form.Delete);
                    // With nothing pending, frozen is cleared so the next Save reads the edited
                    // fields again.
                    if (form is null)
                    {
                        frozen = null;
                        dialog.PrimaryButtonText = "Сохранить";
                    }
                    else
                    {
                        // submitted is true only if the pending command matches the one this
                        // dialog sent. frozen is replaced by the stored draft, so the retry sends
                        // exactly what is pending.
                        submitted = form.Matches(CoreKnowledgeCommand.Create(frozen ?? draft, false));
                        errorText.Text = PendingMessage;
                        frozen = form.Draft.Copy();
                        dialog.PrimaryButtonText = "Повторить сохранение";
                    }
                    }
                    catch { submitted = false; }
                }
                finally
                {
                    // If the attempt is still current and nothing is pending, the inputs are
                    // restored. Otherwise the inputs stay disabled, and Save is enabled only to
                    // retry a matching pending command for this same record (same id and kind). If
                    // the pending command belongs to another record, Save stays disabled, and the
                    // retry appears on the page after the dialog closes.
                    if (Applies() && activity.EndMutation(ticket))
                    {
                        if (submitted && unresolved is null)
                        {
                            foreach (var input in inputs) input.IsEnabled = previous.GetValueOrDefault(input, true);
                            dialog.IsPrimaryButtonEnabled = true;
                        }
                        else
                        {
                            foreach (var input in inputs) input.IsEnabled = false;
                            dialog.IsPrimaryButtonEnabled = submitted && unresolved is not null
                                && frozen is not null && unresolved.Value.Draft.Id == draft.Id && unresolved.Value.Draft.Kind == draft.Kind;
                        }
                    }
                    else activity.Invalidate();
                    deferral.Complete();
                }
            };
            // ShowAsync returns Primary only after a save completes without setting Cancel.
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                EditorGuard(scope, epoch);
                await Load();
            }
            else if (active) Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (active) status.Text = EditError(error);
        }
    }

    /// <summary>
    /// Asks for confirmation before deleting a record. Enter defaults to Cancel. The delete goes
    /// through the write store; a failure keeps the dialog open with the error or pending message,
    /// and a success closes it and reloads. Child records are not removed by this code.
    /// </summary>
    async Task Remove(CoreKnowledgeDraft draft)
    {
        try
        {
            var epoch = generation;
            var scope = await EditorScope();
            EditorGuard(scope, epoch);
            var message = new TextBlock
            {
                Text = "Запись будет удалена из общей базы всех организаций. Вложенные записи не удаляются автоматически.",
                TextWrapping = TextWrapping.Wrap, MaxWidth = 480
            };
            var activity = editorActivity = new CoreKnowledgeEditorActivity();
            var dialog = editorDialog = new ContentDialog
            {
                Title = "Удалить: " + CoreKnowledgeEditing.Title(draft.Kind) + "?",
                Content = message,
                PrimaryButtonText = "Удалить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            // Closing is blocked while the delete is running for the current page and snapshot.
            dialog.Closing += (_, args) => {
                if (activity.Busy && active && generation == epoch && !scope.Lifetime.IsCancellationRequested)
                    args.Cancel = true;
                else
                    activity.Invalidate();
            };
            dialog.Closed += (_, _) => activity.Invalidate();
            dialog.PrimaryButtonClick += async (_, args) => {
                var ticket = 0L;
                bool Applies() => activity.CanApplyMutation(ticket) && active && generation == epoch && !scope.Lifetime.IsCancellationRequested;
                if (!activity.TryBeginMutation(out ticket)) { args.Cancel = true; return; }
                var deferral = args.GetDeferral();
                dialog.IsPrimaryButtonEnabled = false;
                try
                {
                    EditorGuard(scope, epoch);
                    await writes!.DeleteAsync(scope, draft, stop!.Token);
                    EditorGuard(scope, epoch);
                    // As in Edit, a stale success is turned into cancellation so that no state is
                    // applied.
                    if (!Applies()) throw new OperationCanceledException();
                    unresolved = null;
                }
                catch (Exception error)
                {
                    args.Cancel = true;
                    if (!Applies()) { activity.Invalidate(); return; }
                    message.Text = EditError(error);
                    try
                    {
                    var form = await writes!.PendingAsync(scope, stop!.Token);
                    if (!Applies()) return;
                    // A failed delete may still be pending. Recording it disables further edits
                    // until the retry succeeds.
                    unresolved = form is null ? null : (scope, form.Draft, form.Delete);
                    if (form is not null) message.Text = PendingMessage;
                    }
                    catch { }
                }
                finally
                {
                    // Delete is re-enabled only while this attempt is still current. The message
                    // text keeps the error shown above.
                    if (Applies() && activity.EndMutation(ticket)) dialog.IsPrimaryButtonEnabled = true;
                    else activity.Invalidate();
                    deferral.Complete();
                }
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                EditorGuard(scope, epoch);
                await Load();
            }
            else if (active) Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (active) status.Text = EditError(error);
        }
    }

    /// <summary>
    /// Rebuilds only the list, from the cached kb and the navigation fields, with no network
    /// access. Precedence is: open article, search text, contacts view, category view, then
    /// top-level categories. Stale ids are reset along the way so GoBack works from a consistent
    /// state.
    /// </summary>
    void Render()
    {
        list.Children.Clear();
        if (!active || kb is null) return;
        var core = kb;
        // Whenever a command is unresolved, its retry row comes first in every view.
        if (unresolved is not null) list.Children.Add(AddActions());
        var query = search.Text;
        // The search box is hidden while an article is open. Its text survives, so closing the
        // article returns to the search results.
        search.Visibility = article is null ? Visibility.Visible : Visibility.Collapsed;
        if (article is not null && core.Articles.FirstOrDefault(a => a.Id == article) is { } ar)
        {
            RenderArticle(ar);
            return;
        }
        article = null;
        // Search takes over only when the normalized query is non-empty.
        if (CoreKnowledgeRules.Normalize(query).Length > 0)
        {
            RenderSearch(query);
            return;
        }
        if (contacts)
        {
            title.Text = "Контакты";
            subtitle.Text = "Телефоны, ответственные лица и организации";
            // The top-level contacts view lists only contacts without a category. Contacts that
            // have a category appear inside that category.
            var cs = core.Contacts.Where(c => c.CategoryId is null).ToArray();
            list.Children.Add(AddActions("contacts"));
            if (cs.Length == 0) list.Children.Add(Line("Контактов пока нет", .7));
            foreach (var c in cs) list.Children.Add(ContactCard(c));
            return;
        }
        if (category is not null && core.Categories.FirstOrDefault(c => c.Id == category) is { } cat)
        {
            RenderCategory(cat);
            return;
        }
        category = null;
        folder = null;
        title.Text = "База знаний";
        subtitle.Text = "Категории · " + CoreKnowledgeRules.SectionsLabel(core.Categories.Count);
        if (core.Categories.Count == 0) list.Children.Add(Card(new StackPanel
        {
            Spacing = 4, Children = { Line("Категории пока не загружены", 1, 16), Line("Материалы появятся, когда команда TalneNia их опубликует.", .7) }
        }));
        list.Children.Add(AddActions("categories", "contacts"));
        foreach (var c in core.Categories)
        {
            var id = c.Id;
            // Each category gets its edit row directly above its tile.
            list.Children.Add(EditActions(CoreKnowledgeEditing.From(c)));
            list.Children.Add(CategoryTile(c.Name,
                CoreKnowledgeRules.CategorySubtitle(c.Name) + " · " + CoreKnowledgeRules.MaterialsLabel(CoreKnowledgeRules.Materials(core, c.Id)),
                CoreKnowledgeRules.CategoryImage(c.Name),
                () => { category = id; folder = null; Render(); }));
        }
        // The contacts tile is always added last, after all categories.
        list.Children.Add(CategoryTile("Контакты", "Телефоны, ответственные лица и организации", "kb_category_contacts", () => { contacts = true; Render(); }));
    }

    /// <summary>
    /// Lists matching articles, each labelled with its category name, followed by matching
    /// contacts. It shows a single "nothing found" line when both lists are empty.
    /// </summary>
    void RenderSearch(string query)
    {
        title.Text = "Поиск";
        subtitle.Text = "";
        var articles = CoreKnowledgeRules.SearchArticles(kb!, query);
        var contactsFound = CoreKnowledgeRules.SearchContacts(kb!, query);
        if (articles.Count == 0 && contactsFound.Count == 0) { list.Children.Add(Line("Ничего не найдено", .7)); return; }
        foreach (var a in articles)
            list.Children.Add(ArticleCard(a, kb!.Categories.FirstOrDefault(c => c.Id == a.CategoryId)?.Name));
        foreach (var c in contactsFound)
            list.Children.Add(ContactCard(c));
    }

    /// <summary>
    /// Shows one folder level of a category: the subfolders whose parent equals folder (null means
    /// the top level), then the articles, places and contacts in that folder. The edit row targets
    /// the current folder when inside one, and otherwise the category.
    /// </summary>
    void RenderCategory(CoreKbCategory cat)
    {
        var curFolder = folder is null ? null : kb!.Folders.FirstOrDefault(f => f.Id == folder);
        if (curFolder is null) folder = null;
        title.Text = curFolder?.Name ?? cat.Name;
        // The material count covers the whole category, whichever folder is open.
        subtitle.Text = CoreKnowledgeRules.MaterialsLabel(CoreKnowledgeRules.Materials(kb!, cat.Id));
        list.Children.Add(EditActions(curFolder is null ? CoreKnowledgeEditing.From(cat) : CoreKnowledgeEditing.From(curFolder)));
        list.Children.Add(AddActions("folders", "articles", "contacts", "places"));
        var folders = kb!.Folders.Where(f => f.CategoryId == cat.Id && f.ParentFolderId == folder).ToArray();
        foreach (var f in folders)
        {
            list.Children.Add(EditActions(CoreKnowledgeEditing.From(f)));
            var id = f.Id;
            list.Children.Add(Card(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { new FontIcon { Glyph = "\uE8B7", FontSize = 16 }, Line(f.Name, 1, 16) }
            }, () => { folder = id; Render(); }));
        }
        var arts = kb.Articles.Where(a => a.CategoryId == cat.Id && a.FolderId == folder).ToArray();
        foreach (var a in arts)
        {
            list.Children.Add(ArticleCard(a, null));
        }
        var places = kb.Places.Where(p => p.CategoryId == cat.Id && p.FolderId == folder).ToArray();
        foreach (var p in places)
        {
            var card = new StackPanel { Spacing = 4, Children = { Line(p.Name, 1, 16) } };
            // Blank place fields are skipped, and the rest are trimmed before display.
            foreach (var (label, value) in new[] { ("Адрес", p.Address), ("Кабинет", p.Cabinet), ("Сотрудник", p.EmployeeName), ("Примечание", p.Note) })
                if (!string.IsNullOrWhiteSpace(value)) card.Children.Add(Line($"{label}: {value.Trim()}", .85, 14));
            foreach (var phone in CoreKnowledgeRules.Phones(p.Phone))
                card.Children.Add(Phone(phone));
            card.Children.Add(EditActions(CoreKnowledgeEditing.From(p)));
            list.Children.Add(Card(card));
        }
        var cs = kb.Contacts.Where(c => c.CategoryId == cat.Id && c.FolderId == folder).ToArray();
        foreach (var c in cs)
            list.Children.Add(ContactCard(c));
        // The empty message appears only when all four lists at this level are empty.
        if (folders.Length + arts.Length + places.Length + cs.Length == 0) list.Children.Add(Line("В разделе пока нет материалов", .7));
    }

    /// <summary>
    /// The second line joins the type, a training mark and the category name with dots, skipping
    /// nulls. For a non-training article with no category name, it shows only the type.
    /// </summary>
    Border ArticleCard(CoreKbArticle a, string? categoryName)
    {
        var id = a.Id;
        var stack = new StackPanel { Spacing = 2, Children = { Line(a.Title, 1, 16) } };
        stack.Children.Add(Line(string.Join(" · ", new[]
            { CoreKnowledgeRules.ArticleType(a.Type), a.IsTraining ? "обучение" : null, categoryName }.Where(x => x is not null)), .7, 12));
        return Card(stack, () => { article = id; Render(); });
    }

    /// <summary>
    /// The tel: link uses the raw phone string, while the label shows the formatted version.
    /// </summary>
    static HyperlinkButton Phone(string phone) => new()
    {
        Content = "Позвонить: " + CoreKbPhoneFormat.Display(phone),
        NavigateUri = new Uri("tel:" + phone),
        Padding = new Thickness(0)
    };

    Border ContactCard(CoreKbContact c)
    {
        var card = new StackPanel { Spacing = 4, Children = { Line(c.Name, 1, 16) } };
        if (!string.IsNullOrWhiteSpace(c.Position))
            card.Children.Add(Line(c.Position.Trim(), .75));
        foreach (var phone in CoreKnowledgeRules.Phones(c.Phone))
            card.Children.Add(Phone(phone));
        if (!string.IsNullOrWhiteSpace(c.Note))
            card.Children.Add(Line(c.Note.Trim(), .75, 12));
        card.Children.Add(EditActions(CoreKnowledgeEditing.From(c)));
        return Card(card);
    }

    /// <summary>
    /// Shows an article in full: selectable text, a video link when VideoUri accepts the URL, phone
    /// links, and a note for attached files. Test articles also list their questions, with edit
    /// rows and an add-question button.
    /// </summary>
    void RenderArticle(CoreKbArticle a)
    {
        title.Text = a.Title;
        subtitle.Text = CoreKnowledgeRules.ArticleType(a.Type);
        list.Children.Add(EditActions(CoreKnowledgeEditing.From(a)));
        if (!string.IsNullOrWhiteSpace(a.Content))
            list.Children.Add(Card(new TextBlock { Text = a.Content, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 15 }));
        if (CoreKnowledgeRules.VideoUri(a.VideoUrl) is { } video)
            list.Children.Add(Card(new HyperlinkButton { Content = "Открыть видео", NavigateUri = video }));
        foreach (var phone in CoreKnowledgeRules.Phones(a.Phone))
            list.Children.Add(Phone(phone));
        if (a.FileIds.Count > 0) list.Children.Add(Line($"Файлы статьи ({a.FileIds.Count}) — откройте в мобильном приложении.", .7));
        if (a.Type == "TEST")
        {
            list.Children.Add(Line("Тест проходится в мобильном приложении.", .7));
            list.Children.Add(AddActions("questions"));
            foreach (var q in kb!.Questions.Where(q => q.ArticleId == a.Id))
            {
                list.Children.Add(Line(q.Question, 1, 14));
                list.Children.Add(EditActions(CoreKnowledgeEditing.From(q)));
            }
        }
        // The empty message checks the raw fields, so a set video URL or phone suppresses it.
        if (string.IsNullOrWhiteSpace(a.Content) && a.VideoUrl is null && a.Phone is null && a.FileIds.Count == 0)
            list.Children.Add(Line("В статье пока нет текста", .7));
    }
}
