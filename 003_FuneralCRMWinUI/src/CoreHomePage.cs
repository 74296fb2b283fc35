/*
 * Home dashboard page, built entirely in code, showing server sync status, up to two task cards, a
 * stock preview and a knowledge-base banner. The constructor builds the fixed layout once and
 * keeps the controls that change in fields. Navigation starts and stops the data cycle:
 * OnNavigatedTo starts a 60-second timer, and every tick or first visit runs ReloadAsync.
 * ReloadAsync fills the shared fields (data, tasks, syncedAt, the error codes) and then calls
 * Render, which rebuilds the dynamic panels from those fields alone. Clicks are passed to the host
 * through three events rather than handled here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Time;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreHomePage : Page
{
    /// <summary>
    /// One brush instance shared by every card background and the knowledge heading, since it is
    /// static.
    /// </summary>
    private static readonly SolidColorBrush White = new(Colors.White);
    private readonly TextBlock serverStatus = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly Ellipse serverDot = new() { Width = 8, Height = 8 };
    private readonly TextBlock tasksCount = new() { FontSize = 14 };
    private readonly StackPanel tasksPanel = new() { Spacing = 8 };
    private readonly Grid stockPanel = new() { ColumnSpacing = 8 };
    private readonly Border knowledge;
    private readonly FrameworkElement tasksHeader;
    private FrameworkElement? knowledgeOpen;
    /// <summary>
    /// Null means the last task read succeeded. Otherwise it holds the API status code, or 0 for a
    /// failure with no status.
    /// </summary>
    private int? tasksError;
    private PresentationContext? context;
    /// <summary>
    /// Last good catalog snapshot. A failed reload leaves it as it was, so the stock preview keeps
    /// showing older rows next to the red status dot.
    /// </summary>
    private CoreCatalogSnapshot? data;
    private IReadOnlyList<CoreHomeTask>? tasks;
    private DateTimeOffset? syncedAt;
    /// <summary>
    /// Null means the last catalog read succeeded. Otherwise it holds the API status code, or 0 for
    /// transport failures and responses with no status.
    /// </summary>
    private int? errorStatus;
    private DispatcherTimer? poll;
    /// <summary>
    /// Token source of the reload in flight. Each new reload cancels the previous one, so a slow
    /// older response can never overwrite newer results.
    /// </summary>
    private CancellationTokenSource? load;
    /// <summary>
    /// Cleared on navigation away. Every await in ReloadAsync re-checks it before writing fields,
    /// so a detached page does not keep updating.
    /// </summary>
    private bool active;

    /// <summary>
    /// Raised with a shortage flag and an optional item id. The header link and the empty-state
    /// card pass a null id, and a stock mini card passes its own LocalId.
    /// </summary>
    public event Action<CoreHomeStockRequest>? StockRequested;

    /// <summary>
    /// A null argument asks for the full task list. A card passes the id of its task.
    /// </summary>
    public event Action<string?>? TaskRequested;

    public event Action? KnowledgeRequested;

    public CoreHomePage()
    {
        var root = new StackPanel { Spacing = 10, Margin = new Thickness(18), MaxWidth = 1120 };
        var heading = new StackPanel { Spacing = 2, Margin = new Thickness(4, 4, 4, 4) };
        heading.Children.Add(new TextBlock { Text = "FuneralPro", FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Ink });
        heading.Children.Add(new TextBlock { Text = "Управление организацией", FontSize = 14, Foreground = Brush("MutedBrush") });
        root.Children.Add(heading);

        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 0, 4, 0) };
        serverDot.VerticalAlignment = VerticalAlignment.Center;
        status.Children.Add(serverDot);
        status.Children.Add(serverStatus);
        root.Children.Add(status);

        // The lambda reads TaskRequested when clicked, not now, so a host that subscribes after
        // construction is still reached.
        tasksHeader = SectionTitle("Задачи", tasksCount, () => TaskRequested?.Invoke(null));
        root.Children.Add(tasksHeader);
        root.Children.Add(tasksPanel);
        var stockLink = new TextBlock { Text = "Смотреть все", FontSize = 14 };
        root.Children.Add(SectionTitle("Остатки на складе", stockLink, () => StockRequested?.Invoke(new CoreHomeStockRequest(Shortage: true, null))));
        // Three equal star columns; each preview card goes in the column matching its index, and
        // the empty-state card spans all three.
        for (var index = 0; index < 3; index++) stockPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(stockPanel);
        // Must run before the Render call below, because KnowledgeCard assigns knowledgeOpen,
        // whose visibility Render toggles.
        knowledge = KnowledgeCard();
        root.Children.Add(knowledge);

        Content = new ScrollViewer { Content = root };
        // First render uses only unset fields (no snapshot, no tasks, no errors), so the page
        // shows its placeholder state before any data arrives.
        Render();
    }

    /// <summary>
    /// Async void because it overrides a navigation callback. The first load is awaited after the
    /// timer starts, so a tick can overlap it; ReloadAsync's cancellation handles that.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        active = true;
        // If the parameter is not a PresentationContext, context stays null and every reload
        // returns at once, leaving the page in its placeholder state.
        context = e.Parameter as PresentationContext;
        poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // The active check stops a tick that was already queued from reloading after
        // OnNavigatedFrom.
        poll.Tick += async (_, _) => { if (active) await ReloadAsync(); };
        poll.Start();
        Render();
        await ReloadAsync();
    }

    /// <summary>
    /// Stops the timer and cancels any reload in flight. Clearing active first makes any awaits
    /// still pending discard their results.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        active = false;
        poll?.Stop();
        poll = null;
        load?.Cancel();
        load?.Dispose();
        load = null;
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Reads in two stages. The catalog snapshot comes first. Tasks are read only if that
    /// succeeded, so one outage gives one red status instead of two failures. Cancellation returns
    /// without rendering. Other failures are turned into status codes and still reach Render.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (context is null) return;
        load?.Cancel();
        load?.Dispose();
        // Kept in a local so later checks test this call's token even after a newer reload has
        // replaced the field.
        var cancellation = load = new CancellationTokenSource();
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        try
        {
            var snapshot = await app.CoreReads.CatalogDataAsync(context, cancellation.Token);
            if (!active || cancellation.IsCancellationRequested) return;
            data = snapshot;
            errorStatus = null;
            // Sync time comes from the snapshot itself, not from the clock, so the status line
            // reports when the data was fetched.
            syncedAt = snapshot.FetchedAt;
        }
        catch (OperationCanceledException) { return; }
        catch (CoreApiException e) { if (!active || cancellation.IsCancellationRequested) return; errorStatus = e.Status ?? 0; }
        catch (System.Net.Http.HttpRequestException) { if (!active || cancellation.IsCancellationRequested) return; errorStatus = 0; }
        // Skipped when the catalog failed, so tasks and tasksError keep their previous values
        // until a later successful cycle.
        if (errorStatus is null)
        {
            try
            {
                var session = await app.CoreClient.Session.SnapshotAsync(cancellation.Token);
                // Any failure here, validation included, falls into the general catch below and
                // sets tasksError to 0.
                context.Validate(session);
                var read = await app.CoreHomeTasks.ReadAsync(session, cancellation.Token);
                if (!active || cancellation.IsCancellationRequested) return;
                tasks = read;
                tasksError = null;
            }
            catch (OperationCanceledException) { return; }
            catch (CoreApiException e) { if (!active || cancellation.IsCancellationRequested) return; tasksError = e.Status ?? 0; }
            catch (Exception) { if (!active || cancellation.IsCancellationRequested) return; tasksError = 0; }
        }
        // Reached on both success and handled failure, so the status dot and placeholders always
        // show the latest outcome.
        Render();
    }

    /// <summary>
    /// Rebuilds the task and stock panels from the current fields on every call. It reads no
    /// network state, so calling it again with the same fields gives the same layout.
    /// </summary>
    private void Render()
    {
        var now = BusinessTime.Now;
        serverStatus.Text = CoreHomeBlocks.ServerStatus(syncedAt, errorStatus, now);
        serverStatus.Foreground = Brush("MutedBrush");
        // An error outranks earlier sync data. For example, errorStatus 503 with syncedAt set
        // gives red, no error and no sync gives grey, and a sync with no error gives green.
        serverDot.Fill = Hex(errorStatus is not null ? "#E53935" : syncedAt is null ? "#94A3B8" : "#29B83F");

        var state = CoreHomeBlocks.TasksState(tasks, tasksError);
        // The header and the list share one visibility, so a Hidden state removes the whole
        // section, title included.
        tasksHeader.Visibility = tasksPanel.Visibility = state == CoreHomeTasksState.Hidden ? Visibility.Collapsed : Visibility.Visible;
        // A count is passed only when the state is Ready. Loading and failure pass null to
        // TasksTrailing.
        tasksCount.Text = CoreHomeBlocks.TasksTrailing(state == CoreHomeTasksState.Ready ? tasks?.Count : null);
        tasksCount.Foreground = Brush("MutedBrush");
        // Cleared on every render because cards are recreated with the current time and handler
        // wiring.
        tasksPanel.Children.Clear();
        if (state == CoreHomeTasksState.Loading) tasksPanel.Children.Add(InfoCard("\uE9D5", "Загружаем задачи…", "Подождите немного", null));
        else if (state == CoreHomeTasksState.Failed) tasksPanel.Children.Add(InfoCard("\uE9D5", "Не удалось загрузить задачи", "Повторим автоматически при следующем обновлении", null));
        else if (state == CoreHomeTasksState.Ready && tasks is { Count: > 0 })
            foreach (var task in tasks.Take(2)) tasksPanel.Children.Add(TaskCard(task, now));
        else if (state == CoreHomeTasksState.Ready) tasksPanel.Children.Add(InfoCard("\uE9D5", "Активных задач нет", "Новые задачи появятся здесь", null));

        // Decided by whether the host wires the handler, not by session privileges.
        if (knowledgeOpen is not null) knowledgeOpen.Visibility = KnowledgeRequested is null ? Visibility.Collapsed : Visibility.Visible;

        // Mini cards capture nothing but their item id, so rebuilding them here keeps their clicks
        // tied to the latest snapshot.
        stockPanel.Children.Clear();
        var preview = data is null ? Array.Empty<CoreStockRow>() : CoreHomeStockPreview.Pick(data);
        if (preview.Count == 0)
        {
            // The same card serves loading and empty; only the title changes while data is null.
            // Clicking it opens stock with Shortage false and no item.
            var empty = InfoCard("\uE73E", data is null ? "Загружаем остатки…" : "Дефицита нет", "Нулевых и отрицательных остатков сейчас нет", () => StockRequested?.Invoke(new CoreHomeStockRequest(Shortage: false, null)));
            Grid.SetColumnSpan(empty, 3);
            stockPanel.Children.Add(empty);
            return;
        }
        for (var index = 0; index < preview.Count; index++)
        {
            var mini = StockMiniCard(preview[index]);
            Grid.SetColumn(mini, index);
            stockPanel.Children.Add(mini);
        }
    }

    /// <summary>
    /// The trailing TextBlock sits in an auto-width column on the right, and the whole header row
    /// becomes one button running onClick.
    /// </summary>
    private FrameworkElement SectionTitle(string title, TextBlock trailing, Action onClick)
    {
        var grid = new Grid { Margin = new Thickness(4, 12, 4, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        trailing.VerticalAlignment = VerticalAlignment.Center;
        trailing.Foreground = Brush("MutedBrush");
        Grid.SetColumn(trailing, 1);
        grid.Children.Add(trailing);
        return Clickable(grid, onClick, new Thickness(0), new CornerRadius(8));
    }

    /// <summary>
    /// Three columns: icon, text, and a chevron that appears only when the card is clickable, which
    /// also decides whether Card wraps it in a button.
    /// </summary>
    private FrameworkElement InfoCard(string glyph, string title, string subtitle, Action? onClick)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(IconTile(glyph));
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Foreground = Brush("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (onClick is not null) grid.Children.Add(Chevron(2));
        return Card(grid, onClick);
    }

    /// <summary>
    /// Four columns: icon, title/subtitle/order text, status dot with label, chevron. The dot
    /// colour and subtitle depend on the time passed in, so Render supplies one timestamp for all
    /// cards.
    /// </summary>
    private FrameworkElement TaskCard(CoreHomeTask task, DateTimeOffset now)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(IconTile("\uE8FD"));
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock { Text = CoreHomeBlocks.TaskTitle(task), FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = CoreHomeBlocks.TaskSubtitle(task, now), FontSize = 12, Foreground = Brush("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        if (task.OrderLabel is { } order) text.Children.Add(new TextBlock { Text = "Заказ: " + order, FontSize = 12, Foreground = Brush("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        status.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Hex(CoreHomeBlocks.TaskDotColor(task, now)), VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(new TextBlock { Text = CoreHomeBlocks.TaskStatus(task.Status), FontSize = 12, Foreground = Brush("MutedBrush") });
        Grid.SetColumn(status, 2);
        grid.Children.Add(status);
        grid.Children.Add(Chevron(3));
        // Copied into a local so the click handler sends this task's id.
        var target = task.Id;
        // The banner is decoration: the whole card stays one tap target, headers and all.
        return Card(CoreTaskArtworkView.WithBanner(task.Type, task.Title, grid, height: 100),
            TaskRequested is null ? null : () => TaskRequested?.Invoke(target));
    }

    /// <summary>
    /// Quantity text and the status dot share one brush from the stock status, so a colour change
    /// affects both at once.
    /// </summary>
    private FrameworkElement StockMiniCard(CoreStockRow item)
    {
        var status = CoreHomeBlocks.StockStatus(item.Quantity, item.RestockBlocked);
        var brush = Hex(CoreHomeBlocks.StockColor(status));
        // Fixed height keeps the three mini cards level. The auto row holds the thumbnail and
        // name, and the star row pushes the quantity block to the bottom.
        var grid = new Grid { Height = 92 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { ColumnSpacing = 7 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var thumb = ProductThumbnail.Create(item.CoverUrl, 34);
        header.Children.Add(thumb);
        var name = new TextBlock { Text = item.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        grid.Children.Add(header);

        var bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Spacing = 2 };
        bottom.Children.Add(new TextBlock { Text = CoreHomeBlocks.QuantityText(item.Quantity), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = brush });
        var stateLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        stateLine.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = brush, VerticalAlignment = VerticalAlignment.Center });
        stateLine.Children.Add(new TextBlock { Text = CoreHomeBlocks.StockLabel(status), FontSize = 11, Foreground = Brush("MutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        bottom.Children.Add(stateLine);
        Grid.SetRow(bottom, 1);
        grid.Children.Add(bottom);

        // Only the id is captured; the click reads the data field at click time and does nothing
        // if no snapshot is loaded.
        var targetLocalId = item.LocalId;
        return Card(grid, () =>
        {
            if (data is { } snapshot)
                StockRequested?.Invoke(new CoreHomeStockRequest(CoreHomeStockPreview.OpensShortage(snapshot, targetLocalId), targetLocalId));
        }, new Thickness(10));
    }

    /// <summary>
    /// Layers three items in one grid cell: a right-aligned photo, a horizontal dark gradient, and
    /// the text stack on the left.
    /// </summary>
    private Border KnowledgeCard()
    {
        var accent = Hex("#DBB269");
        var dark = Hex("#122034");
        var root = new Grid { MinHeight = 158 };
        root.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = new Microsoft.UI.Xaml.Media.ImageBrush
            {
                ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Knowledge/kb_category_knowledge.jpg")),
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Right,
            },
        });
        // The gradient uses the same RGB as the dark colour #122034 (18, 32, 52). Alpha falls from
        // 250 at the left edge to 31 at the right, so the left-hand text stays readable and the
        // photo shows through on the right.
        root.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Offset = 0, Color = ColorHelper.FromArgb(250, 18, 32, 52) },
                    new GradientStop { Offset = 0.48, Color = ColorHelper.FromArgb(237, 18, 32, 52) },
                    new GradientStop { Offset = 0.78, Color = ColorHelper.FromArgb(122, 18, 32, 52) },
                    new GradientStop { Offset = 1, Color = ColorHelper.FromArgb(31, 18, 32, 52) },
                },
            },
        });
        var stack = new StackPanel { MaxWidth = 320, Margin = new Thickness(18), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        label.Children.Add(new FontIcon { Glyph = "\uE82D", FontSize = 12, Foreground = accent });
        label.Children.Add(new TextBlock { Text = "РАБОЧАЯ БИБЛИОТЕКА", FontSize = 11, FontWeight = FontWeights.Bold, CharacterSpacing = 70, Foreground = accent });
        stack.Children.Add(label);
        stack.Children.Add(new TextBlock { Text = "База знаний", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Georgia"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = White });
        stack.Children.Add(new TextBlock
        {
            Text = "Инструкции, контакты и рабочие регламенты",
            FontSize = 14,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(209, 255, 255, 255)),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
        });
        var open = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        open.Children.Add(new TextBlock { Text = "Открыть", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = dark });
        open.Children.Add(new FontIcon { Glyph = "\uE72A", FontSize = 12, Foreground = dark });
        // Starts collapsed. Render shows it only when a KnowledgeRequested handler exists, so the
        // card never advertises an action it cannot perform.
        knowledgeOpen = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(14),
            Background = accent,
            Child = open,
            Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(knowledgeOpen);
        root.Children.Add(stack);

        // The border colour is the accent #DBB269 (219, 178, 105) at alpha 140.
        var card = new Border
        {
            Margin = new Thickness(0, 16, 0, 0),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(140, 219, 178, 105)),
            Child = root,
        };
        AutomationProperties.SetName(card, "Открыть базу знаний");
        // Unlike the other cards this is a Tapped handler on a Border, not a Button. The
        // null-conditional invoke makes a tap with no subscriber do nothing.
        card.Tapped += (_, _) => KnowledgeRequested?.Invoke();
        return card;
    }

    /// <summary>
    /// Padding defaults to 14 on every side. When clickable, the button gets the same 12 corner
    /// radius so its focus and press visuals match the card's shape.
    /// </summary>
    private FrameworkElement Card(FrameworkElement child, Action? onClick, Thickness? padding = null)
    {
        var border = new Border
        {
            Background = White,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = padding ?? new Thickness(14),
            Child = child,
        };
        return onClick is null ? border : Clickable(border, onClick, new Thickness(0), new CornerRadius(12));
    }

    /// <summary>
    /// Transparent background, no border, and stretch on both axes make the whole content area
    /// respond to clicks without changing its look.
    /// </summary>
    private static Button Clickable(FrameworkElement content, Action onClick, Thickness padding, CornerRadius corner)
    {
        var button = new Button
        {
            Content = content,
            Padding = padding,
            CornerRadius = corner,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Background and border are the same blue (37, 99, 235) at alpha 20 and 41, giving a faint
    /// tint with a slightly stronger outline.
    /// </summary>
    private static FrameworkElement IconTile(string glyph)
    {
        var tile = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(ColorHelper.FromArgb(20, 37, 99, 235)),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(41, 37, 99, 235)),
            BorderThickness = new Thickness(1),
        };
        tile.Child = new FontIcon { Glyph = glyph, FontSize = 22, Foreground = Ink };
        return tile;
    }

    /// <summary>
    /// The caller passes its last column index: 2 for info cards, 3 for task cards.
    /// </summary>
    private static FrameworkElement Chevron(int column)
    {
        var chevron = new FontIcon { Glyph = "\uE76C", FontSize = 14, Foreground = Hex("#94A3B8"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, column);
        return chevron;
    }

    /// <summary>
    /// A new brush is created on every access, not cached like White.
    /// </summary>
    private static SolidColorBrush Ink => Hex("#0F172A");

    /// <summary>
    /// Expects six hex digits. For example, "#29B83F" parses to 0x29B83F, giving R 0x29 (41), G
    /// 0xB8 (184) and B 0x3F (63). The byte casts keep only the low eight bits of each shift, and
    /// alpha is always forced to 255.
    /// </summary>
    private static SolidColorBrush Hex(string hex)
    {
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return new SolidColorBrush(ColorHelper.FromArgb(255, (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }

    /// <summary>
    /// Looks the key up in the application resources; the cast needs that resource to be a
    /// SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
