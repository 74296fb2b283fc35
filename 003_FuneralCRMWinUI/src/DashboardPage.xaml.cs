/*
 * Shows sales figures for a chosen period and a list of top products, but only if the signed-in
 * user's role passes the dashboard check and the admin gate. Navigation supplies the session,
 * fills the period list and starts ReloadAsync. ReloadAsync asks a dashboard coordinator for a
 * view and hands its metrics to Render. Each reload replaces the shared token source, so only the
 * latest load writes to the page, and leaving the page cancels it. The last successful result is
 * kept for the report button, which passes it on through ReportRequested.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Dashboard;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Dashboard;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>Показатели за выбранный период и топ товаров. </summary>
public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Null when navigation passed no session. Access then falls back to the Manager role, and
    /// every reload stops with a message.
    /// </summary>
    AuthSession? _session;
    /// <summary>
    /// Belongs to the load in progress. Each reload replaces it, and leaving the page cancels and
    /// clears it.
    /// </summary>
    CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Set only after a load succeeds and cleared when a new one starts, so the report button never
    /// sends figures from an unfinished load.
    /// </summary>
    ReportPreviewParameter? _report;

    /// <summary>Создаёт страницу. </summary>
    public DashboardPage()
    {
        InitializeComponent();
    }

    /// <summary>Событие "BackRequested". </summary>
    public event EventHandler? BackRequested;

    /// <summary>Событие "ReportRequested". </summary>
    public event Action<ReportPreviewParameter>? ReportRequested;

    /// <summary>Обрабатывает переход на страницу. </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? UserRole.Manager;
        // On refusal the period list stays empty and no data is ever loaded.
        if (!DashboardRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            ReportButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"DashboardPage denied: role={role}");
            return;
        }

        // One entry per enum value in declaration order, so a list position maps straight back to
        // a SalaryPeriodKind by casting the index.
        foreach (var kind in (SalaryPeriodKind[])Enum.GetValues(typeof(SalaryPeriodKind)))
            PeriodBox.Items.Add(SalaryPeriods.Title(kind));
        PeriodBox.SelectedIndex = 2;
        await ReloadAsync();
    }

    /// <summary>Обрабатывает уход со страницы. </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        // Cancelling the previous source tells an earlier load that is still awaiting the
        // coordinator to drop its result.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellationToken = _loadCancellation.Token;

        // The controls stay off while loading, so the period cannot be changed mid-load.
        RefreshButton.IsEnabled = false;
        PeriodBox.IsEnabled = false;
        ReportButton.IsEnabled = false;
        _report = null;
        StateText.Text = "Считаем отчёт...";

        try
        {
            // SelectedIndex is -1 when nothing is selected. Clamping picks the first period
            // instead of casting -1 to the enum.
            var period = Math.Max(0, PeriodBox.SelectedIndex);
            var (from, to) = SalaryPeriods.Range((SalaryPeriodKind)period, DateTimeOffset.UtcNow);
            var started = Environment.TickCount64;
            var view = await Coordinator().LoadAsync(_session, from, to, cancellationToken);
            // A load that was superseded while awaiting returns here and leaves the page to the
            // newer load.
            if (cancellationToken.IsCancellationRequested)
                return;
            UiDiagnostics.Write($"dashboard: {Environment.TickCount64 - started} мс, заказов={view.Metrics.Orders}, "
                + $"позиций в топе={view.Metrics.Top.Count}");
            // A view error message replaces the period caption, but the metrics below are still
            // rendered.
            StateText.Text = view.ErrorMessage ?? Period(view);
            var leadsNote = DashboardRules.LeadsNote(view.From, DateTimeOffset.UtcNow);
            Render(view.Metrics, leadsNote);
            _report = new ReportPreviewParameter(_session, view.Metrics, view.From, view.To, leadsNote);
            ReportButton.IsEnabled = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            StateText.Text = "Не удалось посчитать отчёт.";
            UiDiagnostics.Write("DashboardPage: " + exception.Message);
        }
        finally
        {
            // Checks the field, not the local token. After navigating away the field is null and
            // the controls stay disabled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
                PeriodBox.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// A start equal to DateTimeOffset.UnixEpoch marks the all-time range, shown as a fixed caption
    /// instead of two formatted dates.
    /// </summary>
    static string Period(DashboardView view) => view.From == DateTimeOffset.UnixEpoch
        ? "За всё время"
        : SalaryRules.DateTitle(view.From) + " — " + SalaryRules.DateTitle(view.To);

    void Render(DashboardMetrics metrics, string? leadsNote)
    {
        // Both panels are cleared first because each reload rebuilds them from scratch.
        MetricsPanel.Children.Clear();
        TopPanel.Children.Clear();

        // A leads note from DashboardRules is appended in parentheses: 12 leads with note n shows
        // as "12 (n)".
        MetricsPanel.Children.Add(Metric("Лиды", leadsNote is null
            ? metrics.Leads.ToString()
            : $"{metrics.Leads} ({leadsNote})"));
        MetricsPanel.Children.Add(Metric("Заказы", $"{metrics.Orders} · конверсия {DashboardRules.Percent(metrics.ConversionPercent)}"));
        MetricsPanel.Children.Add(Metric("Выручка", DashboardRules.Money(metrics.Revenue), bold: true));
        MetricsPanel.Children.Add(Metric("Себестоимость", DashboardRules.Money(metrics.Cost)));
        MetricsPanel.Children.Add(Metric("Валовая маржа", DashboardRules.Money(metrics.Margin), bold: true));
        MetricsPanel.Children.Add(Metric("Средний чек", $"{DashboardRules.Money(metrics.AverageCheck)} по {metrics.OrdersWithRevenue} заказам"));

        // An empty top list shows one placeholder line instead of cards.
        if (metrics.Top.Count == 0)
        {
            TopPanel.Children.Add(new TextBlock { Text = "Нет данных за выбранный период", FontSize = 16, Margin = new(0, 8, 0, 8) });
            return;
        }
        // At most 20 cards are built, however long the top list is.
        var shown = metrics.Top.Take(20).ToArray();
        foreach (var product in shown)
            TopPanel.Children.Add(Card(product));
    }

    /// <summary>Обрабатывает действие "Card". </summary>
    static Border Card(TopProduct product)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = product.Name,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = $"Продано: {DashboardRules.Quantity(product.Quantity)} · "
                 + $"Выручка: {DashboardRules.Money(product.Revenue)} · "
                 + $"Маржа: {DashboardRules.Money(product.Margin)}",
            TextWrapping = TextWrapping.Wrap,
        });
        // The border colour comes from the application resource BorderBrush, and the cast in Brush
        // requires it to be a SolidColorBrush.
        return new Border
        {
            Child = stack,
            Padding = new Thickness(16, 10, 16, 10),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>Обрабатывает действие "Metric". </summary>
    static StackPanel Metric(string title, string value, bool bold = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = title + ":",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
        });
        // Highlighted values such as revenue and margin use size 17 semibold; the others use size
        // 15 normal.
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = bold ? 17 : 15,
            FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
        });
        return panel;
    }

    void ReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks during a load, or after a failed one, do nothing because _report is null then.
        if (_report is not null)
            ReportRequested?.Invoke(_report);
    }

    /// <summary>
    /// Changing the period starts a new reload, which cancels any load still running.
    /// </summary>
    async void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => await ReloadAsync();

    async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each reload calls App.CreateDashboardCoordinator again, while the gate is read from an App
    /// property.
    /// </summary>
    static DashboardCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateDashboardCoordinator();
    static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;

    /// <summary>Обрабатывает действие "Brush". </summary>
    static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
