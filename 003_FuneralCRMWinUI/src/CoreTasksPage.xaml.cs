/*
 * Builds, in code, a WinUI page that lists tasks from the core API, optionally narrowed to one
 * order, with filter chips, a refresh button and a create button. OnNavigatedTo stores the
 * navigation context, then ReloadAsync gets a session snapshot, validates it, reads all tasks and
 * passes them to Render. Render rebuilds the clickable rows from the cached list under the current
 * chip filter, so a chip click never refetches. A shared CancellationTokenSource and the active
 * flag make a reload drop its results when a newer reload starts or the page is left. Clicking a
 * row raises TaskRequested with that task's id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Time;

namespace FuneralCRM.WinUI;

public sealed partial class CoreTasksPage : Page
{
    /// <summary>
    /// OnNavigatedTo replaces this text depending on whether an order filter is set.
    /// </summary>
    private readonly TextBlock pageTitle = new()
    {
        Text = "Все задачи",
        FontSize = 24,
        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
        Foreground = Ink,
    };
    private readonly TextBlock subtitle = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shows the loading, empty, access and error messages; Render and the catch blocks overwrite
    /// each other's text.
    /// </summary>
    private readonly TextBlock state = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel rows = new() { Spacing = 8 };
    private readonly ScrollViewer scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    private readonly StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Stays collapsed until a reload finds that CoreTaskRules.CanCreate allows the snapshot's
    /// organization to create tasks.
    /// </summary>
    private readonly Button create = new() { Content = "Новая задача", Visibility = Visibility.Collapsed };
    private PresentationContext? context;
    private CoreTaskFilter filter = CoreTaskFilter.All;
    /// <summary>
    /// The last order-scoped list, reused by chip clicks so that changing the filter redraws
    /// without a server call.
    /// </summary>
    private IReadOnlyList<CoreHomeTask> all = [];
    /// <summary>
    /// Task id to outline and scroll to, set by navigation or after a create; Render clears it once
    /// the row exists, so later redraws neither outline nor scroll again.
    /// </summary>
    private string? highlight;
    private string? orderFilter;
    /// <summary>
    /// Source for the reload in flight; each new reload cancels and disposes the previous one.
    /// </summary>
    private CancellationTokenSource? load;
    /// <summary>
    /// True only between OnNavigatedTo and OnNavigatedFrom; async continuations check it before
    /// touching controls.
    /// </summary>
    private bool active;

    public event EventHandler? BackRequested;
    public event Action<string>? TaskRequested;

    public CoreTasksPage()
    {
        var c = new StackPanel { MaxWidth = 1120, Padding = new(24, 20, 24, 20), Spacing = 14 };
        // Columns are back, titles (stretching), create and refresh; create is added after refresh
        // but placed in column 2.
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var back = new Button { Width = 48, Height = 48, Padding = new Thickness(0), Content = new FontIcon { Glyph = "\uE72B", FontSize = 22 } };
        ToolTipService.SetToolTip(back, "Назад");
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        row.Children.Add(back);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(pageTitle);
        titles.Children.Add(subtitle);
        Grid.SetColumn(titles, 1);
        row.Children.Add(titles);
        var refresh = new Button { Width = 48, Height = 48, Padding = new Thickness(0), Content = new FontIcon { Glyph = "\uE72C", FontSize = 22 } };
        ToolTipService.SetToolTip(refresh, "Обновить");
        refresh.Click += async (_, _) => await ReloadAsync();
        Grid.SetColumn(refresh, 3);
        row.Children.Add(refresh);
        create.VerticalAlignment = VerticalAlignment.Center;
        create.Click += async (_, _) => await CreateAsync();
        Grid.SetColumn(create, 2);
        row.Children.Add(create);
        c.Children.Add(row);
        foreach (var (value, label) in CoreHomeBlocks.TaskFilters)
        {
            // Tag carries the filter value so any chip's handler can recompute the checked state
            // of all chips.
            var button = new ToggleButton { Content = label, IsChecked = value == filter, Tag = value };
            button.Click += (_, _) =>
            {
                filter = value;
                // A ToggleButton flips itself on click, so every chip is reset from its tag;
                // clicking the already checked chip therefore leaves it checked.
                foreach (var item in chips.Children.OfType<ToggleButton>())
                    item.IsChecked = (CoreTaskFilter)item.Tag! == filter;
                Render(all);
            };
            chips.Children.Add(button);
        }
        c.Children.Add(chips);
        c.Children.Add(state);
        c.Children.Add(rows);
        scroll.Content = c;
        Content = scroll;
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        active = true;
        // Only CoreTasksNavigation supplies a highlight and order id; a plain PresentationContext
        // resets orderFilter and leaves highlight as it was.
        if (e.Parameter is CoreTasksNavigation nav)
        {
            context = nav.Context;
            highlight = nav.HighlightTaskId;
            orderFilter = nav.OrderId;
        }
        else
        {
            context = e.Parameter as PresentationContext;
            orderFilter = null;
        }
        pageTitle.Text = orderFilter is null ? "Все задачи" : "Задачи по заказу";
        subtitle.Foreground = state.Foreground = Brush("MutedBrush");
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Any reload still awaiting then sees active false or a cancelled token and leaves the UI
        // alone.
        active = false;
        load?.Cancel();
        load?.Dispose();
        load = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        // Without a context nothing is fetched and the page stays empty.
        if (context is null) return;
        load?.Cancel();
        load?.Dispose();
        // The local copy lets later checks test this reload's own token even after a newer reload
        // replaces load.
        var cancellation = load = new CancellationTokenSource();
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        // The loading text appears only on the first load; a refresh keeps the old rows visible
        // meanwhile.
        if (rows.Children.Count == 0) state.Text = "Загрузка задач...";
        try
        {
            var snapshot = await app.CoreClient.Session.SnapshotAsync(cancellation.Token);
            // Any exception from validation lands in the catch blocks below like a fetch failure.
            context.Validate(snapshot);
            create.Visibility = CoreTaskRules.CanCreate(snapshot.Context.Organization) ? Visibility.Visible : Visibility.Collapsed;
            var tasks = await app.CoreHomeTasks.ReadAllAsync(snapshot, cancellation.Token);
            // Order scoping is done here on the client, after all tasks are read.
            var scoped = orderFilter is null
                ? tasks
                : tasks.Where(t => t.OrderId == orderFilter).ToArray();
            // Checked after the last await, so results from a superseded or abandoned reload are
            // dropped.
            if (!active || cancellation.IsCancellationRequested) return;
            all = scoped;
            if (highlight is not null)
            {
                var target = scoped.FirstOrDefault(t => t.Id == highlight);
                // If the chip filter would hide the task to highlight, the filter switches to All:
                // for example, a target the current chip excludes yields an empty Filter result,
                // so every chip is unchecked except All.
                if (target is not null && CoreHomeBlocks.Filter([target], filter).Count == 0)
                {
                    filter = CoreTaskFilter.All;
                    foreach (var item in chips.Children.OfType<ToggleButton>())
                        item.IsChecked = (CoreTaskFilter)item.Tag! == filter;
                }
            }
            Render(scoped);
        }
        catch (OperationCanceledException)
        {
        }
        catch (CoreApiException ex) when (ex.Status == 403)
        {
            // A 403 clears the rows and subtitle and shows an access-denied message.
            if (!active || cancellation.IsCancellationRequested) return;
            rows.Children.Clear();
            subtitle.Text = "";
            state.Text = "Доступ запрещён. Раздел недоступен для вашей роли.";
        }
        catch (Exception)
        {
            if (!active || cancellation.IsCancellationRequested) return;
            // Other failures keep the previous rows, and the message says whether an old list is
            // still shown.
            state.Text = rows.Children.Count == 0
                ? "Не удалось загрузить задачи"
                : "Не удалось загрузить задачи — показан прошлый список";
        }
    }

    private async Task CreateAsync()
    {
        if (context is null) return;
        // The button stays disabled for the whole flow; finally re-enables it even after an early
        // return or failure.
        create.IsEnabled = false;
        try
        {
            var app = (App)Microsoft.UI.Xaml.Application.Current;
            var first = await app.CoreClient.Session.SnapshotAsync();
            context.Validate(first);
            var org = first.Context.Organization;
            if (!CoreTaskRules.CanCreate(org)) return;
            IReadOnlyList<CoreStaffMember>? staff = null;
            // Staff are loaded only when the organization may assign; if that call fails the
            // dialog still opens with an empty list.
            if (CoreTaskRules.CanAssign(org))
                try { staff = await app.CoreTasks.StaffAsync(first); } catch (Exception) { staff = null; }
            var draft = await CoreTaskEditorDialog.ShowAsync(XamlRoot, "Новая задача", null, staff ?? []);
            // A null draft means the dialog was cancelled; the active check skips creation if the
            // page was left while the dialog was open.
            if (draft is null || !active) return;
            var created = await app.CoreTasks.CreateAsync(first, draft);
            // Highlighting the new id makes the next Render outline and scroll to it, switching
            // the filter to All if needed.
            highlight = created.Id;
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            var (outcome, message) = CoreTaskRules.WriteFailure(ex, "Нет связи с сервером — повторите создание (повтор безопасен).");
            // On a conflict the list reloads first, because a successful Render sets state.Text
            // and would otherwise overwrite the failure message written next.
            if (outcome == CoreMutationOutcome.Conflict && active) await ReloadAsync();
            if (active) state.Text = message;
        }
        finally
        {
            create.IsEnabled = true;
        }
    }

    private void Render(IReadOnlyList<CoreHomeTask> source)
    {
        // One timestamp is shared by the summary, the dot colours and the subtitles so all rows
        // agree.
        var now = BusinessTime.Now;
        // The summary is built from all active tasks in the source, not only those the chip filter
        // shows.
        subtitle.Text = CoreHomeBlocks.TasksSummary(CoreHomeBlocks.Active(source), now);
        var visible = CoreHomeBlocks.Filter(source, filter);
        state.Text = visible.Count == 0 ? "Активных задач нет" : "";
        rows.Children.Clear();
        FrameworkElement? target = null;
        foreach (var task in visible)
        {
            var row = Row(task, now, task.Id == highlight);
            // Copied to a local so each click handler captures its own row's id.
            var id = task.Id;
            var button = new Button
            {
                Content = row,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            button.Click += (_, _) => TaskRequested?.Invoke(id);
            if (task.Id == highlight) target = button;
            rows.Children.Add(button);
        }
        if (target is not null)
        {
            var el = target;
            // Cleared here so only this render outlines the task; scrolling waits for Loaded
            // because the button has no layout yet, and a ratio of 0.3 puts it about 30% down the
            // viewport.
            highlight = null;
            el.Loaded += (_, _) => el.StartBringIntoView(new BringIntoViewOptions
            {
                AnimationDesired = true,
                VerticalAlignmentRatio = 0.3,
            });
        }
    }

    /// <summary>
    /// Lays out a status dot, a text stack and a status label in three columns inside a rounded
    /// Border that is thicker and tinted when highlighted.
    /// </summary>
    private static FrameworkElement Row(CoreHomeTask task, DateTimeOffset now, bool highlighted)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 10, Height = 10,
            Fill = Hex(CoreHomeBlocks.TaskDotColor(task, now)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        textPanel.Children.Add(new TextBlock
        {
            Text = CoreHomeBlocks.TaskTitle(task),
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        textPanel.Children.Add(new TextBlock
        {
            Text = $"{CoreHomeBlocks.TaskType(task.Type)} · {CoreHomeBlocks.TaskSubtitle(task, now)}",
            FontSize = 12,
            Foreground = Brush("MutedBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The order line is added only when the task has an order label.
        if (task.OrderLabel is { } orderLabel)
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = $"Заказ: {orderLabel}",
                FontSize = 12,
                Foreground = Brush("MutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);
        var status = new TextBlock
        {
            Text = CoreHomeBlocks.TaskStatus(task.Status),
            FontSize = 12,
            Foreground = Brush("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);
        return new Border
        {
            Background = highlighted
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(20, 37, 99, 235))
                : new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = highlighted ? Hex("#2563EB") : Brush("BorderBrush"),
            BorderThickness = new Thickness(highlighted ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = CoreTaskArtworkView.WithBanner(task.Type, task.Title, grid, 100),
        };
    }

    private static SolidColorBrush Ink => Hex("#0F172A");

    private static SolidColorBrush Hex(string hex)
    {
        // Parses hex digits after the leading '#'; "#2563EB" gives 0x2563EB, so R=0x25, G=0x63,
        // B=0xEB, with alpha fixed at 255 and anything above the low 24 bits dropped by the byte
        // casts.
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(
            255,
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)value));
    }

    /// <summary>
    /// The cast needs the resource under that key to be a SolidColorBrush, otherwise it throws
    /// InvalidCastException.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
