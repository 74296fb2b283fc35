/*
 * Builds a dashboard page in code that shows funnel, finance, activity-chart, crew, staff and
 * top-item figures for a period, and can pass the loaded figures to a document preview. Navigation
 * stores the context and builds the header, Load fetches a summary for a preset period or a custom
 * date range, and Render fills the body from it. Clear, Load, OnDate and ExportPdf share a
 * generation counter, a cancellation source and an active flag, so a result that arrives after a
 * newer request, or after the page is left, is dropped. The last loaded summary is kept so an
 * export uses exactly the figures on screen.
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using FuneralCRM.Application.CoreApi;
using static FuneralCRM.Application.CoreApi.CoreReportRules;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Domain.Time;
using FuneralCRM.Infrastructure.CoreApi;

namespace FuneralCRM.WinUI;

public sealed partial class CoreReportPage : Page
{
    /// <summary>
    /// Holds the header controls followed by body. Clear empties it, and Header rebuilds it on each
    /// navigation.
    /// </summary>
    private readonly StackPanel root;
    /// <summary>
    /// Holds only the rendered report. Load empties it before each fetch so old cards never sit
    /// beside the loading message.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 10 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private PresentationContext? context;
    private CancellationTokenSource? stop;
    /// <summary>
    /// Clear and every Load increment this. A Load whose saved version no longer matches is stale:
    /// if Load A takes version 1 and a chip click starts Load B with version 2, A's result is
    /// ignored when it returns.
    /// </summary>
    private long generation;
    /// <summary>
    /// True from OnNavigatedTo until Clear. Results and error messages are written only while it
    /// holds.
    /// </summary>
    private bool active;
    private Period period = Period.Month;
    /// <summary>
    /// When set, it overrides period. A chip click resets it to null, and a valid picker change
    /// sets it. Clear resets neither field, so the previous selection is restored on the next
    /// visit.
    /// </summary>
    private (DateTimeOffset From, DateTimeOffset Till)? custom;
    /// <summary>
    /// The summary together with the range and preset it was read for. Kind is null for a custom
    /// range. Load nulls it until a fresh result is shown, so ExportPdf cannot export figures that
    /// are still loading.
    /// </summary>
    private (CoreReportSummary S, (DateTimeOffset From, DateTimeOffset Till) Range, Period? Kind)? last;
    private readonly CalendarDatePicker fromPick = new() { Header = "С", HorizontalAlignment = HorizontalAlignment.Stretch, DateFormat = "{day.integer(2)}.{month.integer(2)}.{year.full}" };
    private readonly CalendarDatePicker toPick = new() { Header = "По", HorizontalAlignment = HorizontalAlignment.Stretch, DateFormat = "{day.integer(2)}.{month.integer(2)}.{year.full}" };
    private readonly TextBlock rangeError = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Set while ShowDays writes the pickers. Otherwise each load's own date update would fire
    /// OnDate, turn the preset into a custom range and start another load.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Kept so OnDate can uncheck every period chip when a custom range takes over.
    /// </summary>
    private StackPanel? chipRow;

    private App App => (App)Microsoft.UI.Xaml.Application.Current;

    public event EventHandler? BackRequested;

    public CoreReportPage()
    {
        InitializeComponent();
        root = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        Content = new ScrollViewer { Content = root };
        // Also clears on unload, which cancels a pending load even if no navigation event arrives.
        Unloaded += (_, _) => Clear();
    }

    /// <summary>
    /// Marking the page inactive and bumping the generation come first. An awaiting Load then sees
    /// itself as stale even when its work ignores the cancellation.
    /// </summary>
    private void Clear()
    {
        active = false;
        generation++;
        // Cancel runs before Dispose, so the in-flight request still receives the signal.
        stop?.Cancel();
        stop?.Dispose();
        stop = null;
        context = null;
        last = null;
        root.Children.Clear();
        body.Children.Clear();
        status.Text = "";
        rangeError.Text = "";
        rangeError.Visibility = Visibility.Collapsed;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Clear();
        // A parameter that is not a PresentationContext leaves context null. The page then stays
        // empty, with no header and no load.
        context = e.Parameter as PresentationContext;
        active = true;
        if (context is not null)
        {
            Header();
            // Not awaited. Load handles its own exceptions and writes its result into the page.
            _ = Load();
        }
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        Clear();
        base.OnNavigatedFrom(e);
    }

    private void Header()
    {
        var back = new Button { Content = "Назад" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(back);
        root.Children.Add(new TextBlock { Text = "Дашборд", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] });

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // One toggle per Period value. The current preset starts checked unless a custom range is
        // active, in which case no chip starts checked.
        foreach (var kind in Enum.GetValues<Period>())
        {
            var chip = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = CoreReportRules.ChipTitle(kind),
                IsChecked = kind == period && custom is null,
                Tag = kind,
            };
            // A ToggleButton flips itself on click. The loop below re-asserts the state, so
            // clicking the already-checked chip leaves it checked rather than clearing it.
            chip.Click += async (_, _) =>
            {
                period = kind;
                custom = null;
                rangeError.Visibility = Visibility.Collapsed;
                // Faктическое обновление: один выбранный чип, остальные сбрасываются.
                foreach (var other in chips.Children.OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>())
                    other.IsChecked = Equals(other.Tag, kind);
                await Load();
            };
            chips.Children.Add(chip);
        }
        var refresh = new Button { Content = "Обновить" };
        refresh.Click += async (_, _) => await Load();
        chips.Children.Add(refresh);
        var pdf = new Button { Content = "Отчёт в PDF" };
        pdf.Click += async (_, _) => await ExportPdf();
        chips.Children.Add(pdf);
        chipRow = chips;
        root.Children.Add(chips);

        var range = new Grid { ColumnSpacing = 10 };
        range.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        range.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The pickers are fields and survive navigation, so they may still sit inside the previous
        // page's cards. A XAML element can have only one parent, so each is detached before being
        // wrapped again.
        if (fromPick.Parent is Border fromOld) fromOld.Child = null;
        if (toPick.Parent is Border toOld) toOld.Child = null;
        range.Children.Add(Card(fromPick));
        var tillCard = Card(toPick);
        Grid.SetColumn(tillCard, 1);
        range.Children.Add(tillCard);
        // Unsubscribing first keeps repeated Header calls from attaching OnDate more than once.
        fromPick.DateChanged -= OnDate;
        toPick.DateChanged -= OnDate;
        fromPick.DateChanged += OnDate;
        toPick.DateChanged += OnDate;
        rangeError.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"];
        root.Children.Add(range);
        root.Children.Add(rangeError);
        root.Children.Add(status);
        root.Children.Add(body);
    }

    /// <summary>
    /// Starts a fresh load: it cancels the previous request, takes a new token and version, and
    /// resets the visible state before awaiting anything.
    /// </summary>
    private async Task Load()
    {
        stop?.Cancel();
        stop?.Dispose();
        stop = new CancellationTokenSource();
        var ct = stop.Token;
        var version = ++generation;
        last = null;
        body.Children.Clear();
        status.Text = "Загружаем показатели…";
        // Captured so a later navigation to a different context can be detected by reference after
        // the awaits.
        var captured = context!;
        // A custom range wins. Otherwise the preset range is derived from the current business
        // time.
        var range = custom ?? CoreReportRules.Range(period, BusinessTime.Now);
        ShowDays(range);
        // Null marks a custom range. The same value drives the bucket count, the chart labels and
        // the export title.
        var kind = custom is null ? (Period?)period : null;
        var buckets = CoreReportRules.BucketCount(kind, range);
        try
        {
            var snapshot = await App.CoreClient.Session.SnapshotAsync(ct);
            // If the snapshot does not match the context, the exception falls into the general
            // catch and the failure message is shown.
            captured.Validate(snapshot);
            var summary = await new CoreReportSource(App.CoreClient).ReadAsync(snapshot, range, ct, buckets);
            ct.ThrowIfCancellationRequested();
            // Rendering needs all three: the page is still active, no newer load has started, and
            // the context is the one this load began with.
            if (!active || generation != version || !ReferenceEquals(captured, context)) return;
            // The end shown is Till minus one day. For a range with Till at 01.04, the status
            // reads 31.03.
            status.Text = $"Период: {range.From:dd.MM.yyyy} — {range.Till.AddDays(-1):dd.MM.yyyy}";
            last = (summary, range, kind);
            Render(summary, kind, range);
        }
        catch (OperationCanceledException)
        {
            // Silent, because a newer Load or Clear already owns the page state.
            return;
        }
        catch
        {
            // The failure message is written only while this load is still the current one.
            if (active && generation == version) status.Text = "Не удалось загрузить показатели. Проверьте подключение и доступ.";
        }
    }

    private async Task ExportPdf()
    {
        // Pattern-matches the last summary into a local, so an export started now is unaffected if
        // a reload replaces last during the awaits below.
        if (last is not { } loaded || context is null) { status.Text = "Сначала дождитесь загрузки показателей."; return; }
        try
        {
            string? signature = null;
            // A failure to fetch the signature image is swallowed, and the report is produced
            // without a signature.
            try
            {
                var snapshot = await App.CoreClient.Session.SnapshotAsync(CancellationToken.None);
                context.Validate(snapshot);
                signature = CoreOrderDocuments.DataUri(await App.CoreClient.ReadOrganizationImageAsync(snapshot, "signature"));
            }
            catch (Exception)
            {
                signature = null;
            }
            // Stops if the page was left while the signature was being fetched.
            if (!active) return;
            var html = CoreReportDocument.Html(
                loaded.S,
                context.TenantName,
                loaded.Range,
                loaded.Kind is { } kind ? CoreReportRules.Title(kind) : "Период",
                signatureDataUri: signature);
            await CoreDocumentPreview.ShowAsync(
                XamlRoot,
                "Отчёт за период",
                html,
                CoreReportDocument.FileName(loaded.Range));
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the preview itself, is reported in the status
            // line.
            status.Text = "Не удалось подготовить отчёт: " + ex.Message;
        }
    }

    private static Border Card(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
        BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
    };

    private static TextBlock Head(string t) => new() { Text = t, FontSize = 16, FontWeight = FontWeights.SemiBold };

    /// <summary>
    /// With a delta, the change is placed before the value: 12 gives "+12 %   value", -5 gives "-5
    /// %   value", 0 gives "0 %   value". Without one, only the value is shown.
    /// </summary>
    private static UIElement Row(string label, string value, int? delta = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        var right = new TextBlock { Text = (delta is int d ? $"{(d > 0 ? "+" : "")}{d} %" + "   " : "") + value, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Shows the range as calendar days in the pickers. The finally block resets syncing even if
    /// setting a date throws.
    /// </summary>
    private void ShowDays((DateTimeOffset From, DateTimeOffset Till) range)
    {
        var (from, till) = CoreReportRules.Days(range);
        syncing = true;
        try
        {
            fromPick.Date = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue));
            toPick.Date = new DateTimeOffset(till.ToDateTime(TimeOnly.MinValue));
        }
        finally
        {
            syncing = false;
        }
    }

    /// <summary>
    /// Runs whenever a picker date changes, but ignores changes made by ShowDays and changes made
    /// while no page is active.
    /// </summary>
    private async void OnDate(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        if (syncing || !active || context is null) return;
        // A cleared picker yields null, and ValidateCustom receives that as a missing date.
        DateOnly? from = fromPick.Date is { } f ? DateOnly.FromDateTime(f.Date) : null;
        DateOnly? till = toPick.Date is { } t ? DateOnly.FromDateTime(t.Date) : null;
        var error = CoreReportRules.ValidateCustom(from, till);
        // The dates are dereferenced only when ValidateCustom reports no error. If CustomRange
        // still returns null, the generic message below is shown.
        var range = error is null ? CoreReportRules.CustomRange(from!.Value, till!.Value) : null;
        if (range is null)
        {
            rangeError.Text = error ?? "Проверьте даты «С» и «По».";
            rangeError.Visibility = Visibility.Visible;
            return;
        }
        rangeError.Visibility = Visibility.Collapsed;
        custom = range;
        // No preset applies while a custom range is in effect, so every chip is unchecked. period
        // keeps its value for when a chip is clicked again.
        if (chipRow is not null)
            foreach (var chip in chipRow.Children.OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>())
                chip.IsChecked = false;
        await Load();
    }

    /// <summary>
    /// Draws paired bars per bucket. If the two series differ in length, the shorter one is treated
    /// as zero up to the longer count.
    /// </summary>
    private static UIElement Chart(CoreReportSlice c, Period? kind, (DateTimeOffset From, DateTimeOffset Till) range)
    {
        var orders = c.BucketOrders ?? [];
        var requests = c.BucketRequests ?? [];
        var count = Math.Max(orders.Count, requests.Count);
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(Head("Активность"));
        // No buckets, or only zeros in both series, shows a placeholder instead of empty bars.
        if (count == 0 || (orders.Concat(requests)).All(v => v == 0))
        {
            section.Children.Add(new TextBlock { Text = "Нет данных за период", Opacity = 0.7 });
            return section;
        }
        var labels = CoreReportRules.BucketLabels(kind, range, count);
        var peak = Math.Max(orders.DefaultIfEmpty(0).Max(), requests.DefaultIfEmpty(0).Max());
        // The shared peak is appended to both arrays so BarHeights scales them against the same
        // maximum and bars are comparable. Orders [2,4] and requests [8,1] give peak 8, and both
        // inputs end in 8. The extra element is never drawn, because the loop reads only indices
        // below count.
        var ordersBars = CoreReportRules.BarHeights(Enumerable.Range(0, count).Select(i => i < orders.Count ? orders[i] : 0).Append(peak).ToArray());
        var requestsBars = CoreReportRules.BarHeights(Enumerable.Range(0, count).Select(i => i < requests.Count ? requests[i] : 0).Append(peak).ToArray());
        var coral = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];
        var gray = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlStrongFillColorDefaultBrush"];
        var chart = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        for (var i = 0; i < count; i++)
        {
            // Above 40 buckets, columns and bars use half width to keep the chart compact.
            var column = new StackPanel { Spacing = 2, Width = count > 40 ? 14 : 28 };
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Height = 140, HorizontalAlignment = HorizontalAlignment.Center };
            // The one-pixel minimum keeps a visible stub for zero values.
            bar.Children.Add(new Rectangle { Width = count > 40 ? 6 : 12, Height = Math.Max(1, ordersBars[i] * 140), Fill = gray, VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0.6 });
            bar.Children.Add(new Rectangle { Width = count > 40 ? 6 : 12, Height = Math.Max(1, requestsBars[i] * 140), Fill = coral, VerticalAlignment = VerticalAlignment.Bottom });
            ToolTipService.SetToolTip(column, $"{labels[i]}: заказов {(i < orders.Count ? orders[i] : 0)}, заявок {(i < requests.Count ? requests[i] : 0)}");
            column.Children.Add(bar);
            // Every label is shown up to 14 buckets. Beyond that, only every count/10-th is shown:
            // for 31 buckets the step is 3, giving 11 labels at 0, 3, …, 30.
            if (count <= 14 || i % Math.Max(1, count / 10) == 0)
                column.Children.Add(new TextBlock { Text = labels[i], FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.7 });
            chart.Children.Add(column);
        }
        section.Children.Add(new ScrollViewer { Content = chart, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        section.Children.Add(new TextBlock { Text = "Серые — заказы, цветные — заявки. Наведите на столбик, чтобы увидеть значения.", FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        return section;
    }

    /// <summary>
    /// Fills body from the current and previous slices. The previous slice serves only as the
    /// baseline for the percentage deltas.
    /// </summary>
    private void Render(CoreReportSummary s, Period? kind, (DateTimeOffset From, DateTimeOffset Till) range)
    {
        var c = s.Current;
        var p = s.Previous;
        body.Children.Add(new TextBlock { Text = "Оплаты — по дате получения. Стоимость, затраты и плановая маржа — по заказам, созданным в периоде.", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });

        var funnel = new StackPanel { Spacing = 6 };
        funnel.Children.Add(Head("Воронка продаж"));
        funnel.Children.Add(Row("Лиды (заказы)", c.Leads.ToString()));
        funnel.Children.Add(Row("Заказов", c.OrdersCount.ToString(), CoreReportRules.Delta(c.OrdersCount, p.OrdersCount)));
        funnel.Children.Add(Row("Конверсия", CoreReportRules.Conversion(c) is { } conversion ? $"{conversion} %" : "—"));
        // Without financial access, the money section is omitted, and the staff rows below also
        // drop their values.
        if (s.Financials)
        {
            funnel.Children.Add(Head("Финансы"));
            funnel.Children.Add(Row("Получено оплат", CoreReportRules.Money(c.ReceivedCents), CoreReportRules.Delta(c.ReceivedCents, p.ReceivedCents)));
            funnel.Children.Add(Row("Стоимость созданных заказов", CoreReportRules.Money(c.QuotedCents)));
            funnel.Children.Add(Row("Из них завершённые", CoreReportRules.Money(c.CompletedValueCents)));
            funnel.Children.Add(Row("Затраты заказов", CoreReportRules.Money(c.CostCents)));
            funnel.Children.Add(Row("Средняя оплата", CoreReportRules.Money(CoreReportRules.AveragePayment(c)), CoreReportRules.Delta(CoreReportRules.AveragePayment(c), CoreReportRules.AveragePayment(p))));
            funnel.Children.Add(Row("Плановая маржа заказов", CoreReportRules.Money(c.MarginCents), CoreReportRules.Delta(c.MarginCents, p.MarginCents)));
            // The pattern skips both null and zero.
            if (c.MissingCosts is > 0)
                funnel.Children.Add(new TextBlock { Text = $"Себестоимость и маржа не посчитаны: у {c.MissingCosts} позиций не указана закупочная цена.", Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        }
        body.Children.Add(Card(funnel));

        body.Children.Add(Card(Chart(c, kind, range)));

        // Crew and staff cards appear only when they have entries. The top-items card is always
        // shown, with a placeholder when empty.
        if (c.Crew.Count > 0)
        {
            var crew = new StackPanel { Spacing = 4 };
            crew.Children.Add(Head("Загрузка бригад"));
            foreach (var person in c.Crew) crew.Children.Add(Row(person.Name, person.Count.ToString()));
            body.Children.Add(Card(crew));
        }
        if (c.Staff.Count > 0)
        {
            var staff = new StackPanel { Spacing = 4 };
            staff.Children.Add(Head("Создатели завершённых заказов"));
            foreach (var person in c.Staff)
                staff.Children.Add(Row(person.Name, $"{person.Count} зак." + (s.Financials && person.ValueCents is { } value ? " · " + CoreSalaryRules.Money(value) : "")));
            body.Children.Add(Card(staff));
        }
        var top = new StackPanel { Spacing = 4 };
        top.Children.Add(Head("ТОП товаров"));
        if (c.Top.Count == 0) top.Children.Add(new TextBlock { Text = "Нет данных за выбранный период", Opacity = 0.7 });
        for (var i = 0; i < c.Top.Count; i++)
        {
            var item = c.Top[i];
            top.Children.Add(new TextBlock { Text = $"{i + 1}. {item.Name}", TextWrapping = TextWrapping.Wrap });
            // Missing price or margin parts are dropped before joining. Quantity uses Russian
            // formatting with up to three decimals, so 2.5 shows as "2,5" and 3 as "3".
            top.Children.Add(new TextBlock { Text = string.Join(" • ", new[]
            {
                "Кол-во: " + item.Qty.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU")),
                item.QuotedCents is { } sold ? "Стоимость позиций: " + CoreSalaryRules.Money(sold) : null,
                item.MarginCents is { } margin ? "Маржа: " + CoreSalaryRules.Money(margin) : null,
            }.Where(x => x is not null)), Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        }
        body.Children.Add(Card(top));
    }
}
