/*
 * Renders the analytics page: after a role check against the app's admin gate, it loads an
 * analytics snapshot for the selected period through a coordinator taken from the App object and
 * rebuilds the page's cards from it. The period box, Refresh button and navigation all call the
 * same reload routine. A version counter shared by every reload keeps only the newest result on
 * screen. The funnel metrics, a per-period bar chart and the staff list are built in code, not in
 * XAML.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Dashboard;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;

namespace FuneralCRM.WinUI;

/// <summary>
/// Сквозная аналитика: воронка, динамика периодов и проекция «кто закрыл заказы».
/// </summary>
public sealed partial class AnalyticsPage : Page
{
    private AuthSession? _session;
    private AnalyticsPeriod _period = AnalyticsPeriod.Month;
    /// <summary>
    /// Incremented at the start of each reload; a load whose captured number no longer matches it
    /// is stale and its result is dropped.
    /// </summary>
    private int _loadVersion;
    private readonly ComboBox _periodBox;

    public AnalyticsPage()
    {
        // Built in code before InitializeComponent and added to ToolsPanel only after the access
        // check passes, so a denied user never sees it.
        _periodBox = new ComboBox { Header = "Период", Width = 180 };
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // With no session, the role falls back to the enum default, and CanOpen decides whether
        // that role may open the page.
        var role = _session?.Role ?? default;
        if (!AnalyticsRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }
        foreach (var value in Enum.GetValues<AnalyticsPeriod>())
        {
            _periodBox.Items.Add(AnalyticsRules.PeriodTitle(value));
        }
        // Items are added in Enum.GetValues order, so a position in the box and the enum value
        // cast from it refer to the same period.
        _periodBox.SelectedIndex = (int)_period;
        _periodBox.SelectionChanged += async (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; clamping to 0 keeps the cast within
            // the enum.
            _period = (AnalyticsPeriod)Math.Max(0, _periodBox.SelectedIndex);
            await ReloadAsync();
        };
        ToolsPanel.Children.Add(_periodBox);
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        // Example: load 1 starts, the user picks another period and load 2 starts (counter = 2);
        // when load 1 returns, 1 != 2, so it neither renders nor re-enables the button.
        var version = ++_loadVersion;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Считаю...";
        try
        {
            var view = await Coordinator().LoadAsync(_session, _period);
            if (version != _loadVersion)
            {
                return;
            }
            Render(view.Snapshot);
            // The snapshot is rendered even when the view carries an error message, which then
            // replaces the period title in the status line.
            StateText.Text = view.ErrorMessage ?? AnalyticsRules.PeriodTitle(_period);
        }
        finally
        {
            // Only the newest load re-enables Refresh, so the button stays disabled while a later
            // request is still running.
            if (version == _loadVersion)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render(AnalyticsSnapshot snapshot)
    {
        // Each render rebuilds all three cards from scratch, so repeated reloads do not stack
        // cards.
        RowsPanel.Children.Clear();
        var volume = new StackPanel { Spacing = 10 };
        volume.Children.Add(Metrics(("Звонков", Count(snapshot.TotalCalls)), ("Пропущено", Count(snapshot.MissedCalls)),
            ("Уникальных клиентов", Count(snapshot.UniqueClients))));
        volume.Children.Add(Metrics(("Заявок", Count(snapshot.TotalRequests)), ("Заказов", Count(snapshot.TotalOrders)),
            ("Выручка", DashboardRules.Money(snapshot.Revenue))));
        volume.Children.Add(Metrics(("Звонок → заявка", Percent(snapshot.CallToRequestPercent)),
            ("Заявка → заказ", Percent(snapshot.RequestToOrderPercent)),
            ("Звонок → заказ", Percent(snapshot.OverallPercent))));
        // Only the start of the current period's range is used, to ask DashboardRules whether a
        // caveat about lead data applies from that date to now.
        var (from, _) = AnalyticsRules.Range(_period, DateTimeOffset.Now);
        var note = DashboardRules.LeadsNote(from, DateTimeOffset.Now);
        if (note is not null)
        {
            volume.Children.Add(new TextBlock
            {
                Text = "Оговорка: " + note + ".",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
        }
        RowsPanel.Children.Add(Card("Воронка", volume));
        RowsPanel.Children.Add(Card("По периодам", Chart(snapshot)));
        var top = new StackPanel { Spacing = 6 };
        // An empty staff list gets a placeholder line instead of an empty card.
        if (snapshot.TopStaff.Count == 0)
        {
            top.Children.Add(new TextBlock { Text = "Завершённых заказов за период нет." });
        }
        foreach (var staff in snapshot.TopStaff)
        {
            top.Children.Add(new TextBlock
            {
                Text = $"{staff.Name} — {staff.ClosedOrders} заказ(ов), {DashboardRules.Money(staff.Revenue)}",
                TextWrapping = TextWrapping.Wrap,
            });
        }
        RowsPanel.Children.Add(Card("Кто закрыл заказы", top));
    }

    private static StackPanel Chart(AnalyticsSnapshot snapshot)
    {
        var panel = new StackPanel { Spacing = 8 };
        // The tallest bar is scaled against the largest call or order count across all buckets;
        // the floor of 1 avoids division by zero when every bucket is zero.
        var peak = Math.Max(1, snapshot.Buckets.Max(bucket => Math.Max(bucket.Calls, bucket.Orders)));
        var bars = new Grid { ColumnSpacing = 4, Height = 160, VerticalAlignment = VerticalAlignment.Bottom };
        // Each bucket gets an equal star-width column holding its calls, requests and orders bars
        // side by side, aligned to the bottom.
        for (var index = 0; index < snapshot.Buckets.Count; index++)
        {
            bars.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bucket = snapshot.Buckets[index];
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(Bar(bucket.Calls, peak, "ActionBrush"));
            stack.Children.Add(Bar(bucket.Requests, peak, "MutedBrush"));
            stack.Children.Add(Bar(bucket.Orders, peak, "PrimaryBrush"));
            Grid.SetColumn(stack, index);
            bars.Children.Add(stack);
        }
        panel.Children.Add(bars);
        // The label grid uses the same column count and star widths as the bar grid, so each label
        // sits under its bucket's bars.
        var labels = new Grid { ColumnSpacing = 4 };
        for (var index = 0; index < snapshot.Buckets.Count; index++)
        {
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var label = new TextBlock
            {
                Text = snapshot.Buckets[index].Label,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["MutedBrush"],
            };
            Grid.SetColumn(label, index);
            labels.Children.Add(label);
        }
        panel.Children.Add(labels);
        panel.Children.Add(new TextBlock
        {
            Text = "Синий — звонки, серый — заявки, тёмный — заказы.",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
        });
        return panel;
    }

    private static Border Bar(int value, int peak, string brushKey)
    {
        // Height is value scaled to a 140 px maximum, at least 1 px. Example: 35 calls with a peak
        // of 70 gives 35 * 140 / 70 = 70 px.
        return new Border
        {
            Width = 6,
            Height = Math.Max(1, value * 140.0 / peak),
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(2),
            Background = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[brushKey],
        };
    }

    /// <summary>
    /// Lays out one equal-width column per cell, with a muted caption above a large semibold value.
    /// </summary>
    private static Grid Metrics(params (string Label, string Value)[] cells)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        for (var index = 0; index < cells.Length; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(new TextBlock
            {
                Text = cells[index].Label,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
            stack.Children.Add(new TextBlock
            {
                Text = cells[index].Value,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
            });
            Grid.SetColumn(stack, index);
            grid.Children.Add(stack);
        }
        return grid;
    }

    private static string Percent(double value) => DashboardRules.Percent(value);

    /// <summary>
    /// Invariant culture keeps counts free of locale-specific digit grouping.
    /// </summary>
    private static string Count(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Wraps a body panel under a title in a white bordered card, the block every section of Render
    /// uses.
    /// </summary>
    private static Border Card(string title, StackPanel body)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(body);
        return new Border
        {
            Child = stack,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The page does not navigate by itself; a subscriber to BackRequested handles going back.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A fresh coordinator is requested from the App for every load.
    /// </summary>
    private static AnalyticsCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateAnalyticsCoordinator();

    private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
}
