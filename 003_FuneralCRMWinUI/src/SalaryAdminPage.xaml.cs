/*
 * Shows a salary overview for administrators and lets them mark staff pay as paid. Access is
 * checked on navigation. ReloadAsync then fills the shared snapshot, first from the coordinator's
 * cache and then from its remote load. Render rebuilds the summary and per-staff cards from that
 * snapshot for the selected period. Pay buttons re-read the same snapshot, confirm with a dialog,
 * submit through the coordinator and reload. Navigation to rates, staff settings, penalties,
 * history or back is raised as events for the host to handle.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class SalaryAdminPage : Page
{
    /// <summary>
    /// Taken from the navigation parameter; while it is null, ReloadAsync only shows a message and
    /// PayButton_Click does nothing.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Filled by ReloadAsync, first from the cache and then from the remote load; Render and
    /// PayButton_Click both read it.
    /// </summary>
    private SalarySnapshot? _snapshot;
    /// <summary>
    /// Belongs to the current load; each reload replaces it, and leaving the page cancels it and
    /// sets it to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public SalaryAdminPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    public event EventHandler? RatesRequested;

    public event EventHandler? StaffSettingsRequested;

    public event EventHandler? PenaltiesRequested;

    /// <summary>
    /// Passes a staff id for one employee's history, or null from the general History button.
    /// </summary>
    public event Action<string?>? HistoryRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? UserRole.Unknown;
        // A missing or wrong-typed parameter gives UserRole.Unknown, and access needs both the
        // role rule and the gate's answer for that role.
        if (!SalaryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"SalaryAdminPage denied: role={role}");
            return;
        }

        // Items are added in enum declaration order, so Period() can cast the selected index
        // straight back to SalaryPeriodKind.
        foreach (var kind in (SalaryPeriodKind[])Enum.GetValues(typeof(SalaryPeriodKind)))
            PeriodBox.Items.Add(SalaryPeriods.Title(kind));
        // Index 3 selects the fourth SalaryPeriodKind value in declaration order.
        PeriodBox.SelectedIndex = 3;
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling makes a pending ReloadAsync skip its updates; setting null keeps its finally
        // block from re-enabling Refresh.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Any earlier load is cancelled, so its results are dropped at the token checks below.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            var started = Environment.TickCount64;
            var cached = await coordinator.CachedAsync(_session, token);
            // The cached snapshot is drawn at once so the page has data while the slower remote
            // load runs.
            if (cached is not null && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                Render();
            }
            var cacheReady = Environment.TickCount64;
            var view = await coordinator.LoadAsync(_session, token);
            // For example, started=1000, cacheReady=1040 and an end of 1300 give cache=40 мс and
            // remote=260 мс.
            UiDiagnostics.Write($"salary timing: cache={cacheReady - started} мс, remote={Environment.TickCount64 - cacheReady} мс");
            if (token.IsCancellationRequested) return;
            _snapshot = view.Snapshot;
            // The returned snapshot is applied even when ErrorMessage is set; only the status text
            // shows the error.
            StateText.Text = view.ErrorMessage ?? "Готово";
            UiDiagnostics.Write($"salary loaded: records={view.Snapshot.Records.Count}, configs={view.Snapshot.Configs.Count}, " +
                                $"staff={view.Snapshot.StaffSettings.Count}, reasons={view.Snapshot.PenaltyReasons.Count}");
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Refresh comes back only while the current source exists and is not cancelled, so
            // after navigating away it stays disabled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
                RefreshButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Math.Max turns SelectedIndex -1 (nothing selected) into 0, the first period kind; the range
    /// is computed against the current UTC time.
    /// </summary>
    private (DateTimeOffset From, DateTimeOffset To) Period() =>
        SalaryPeriods.Range((SalaryPeriodKind)Math.Max(0, PeriodBox.SelectedIndex), DateTimeOffset.UtcNow);

    private void Render()
    {
        // Both panels are rebuilt from scratch, so a period change only needs Render, not a
        // reload.
        SummaryPanel.Children.Clear();
        RowsPanel.Children.Clear();
        var (from, to) = Period();
        var records = SalaryRules.InPeriod(_snapshot?.Records ?? Array.Empty<SalaryRecord>(), from, to);
        var totals = SalaryRules.Totals(records);
        SummaryPanel.Children.Add(new TextBlock { Text = "Итого по всем сотрудникам", FontSize = 17, FontWeight = FontWeights.SemiBold });
        // Summary lines add up the per-staff totals; for example, two staff with Unpaid 500 and 0
        // give a "К выплате" line of Money(500).
        SummaryPanel.Children.Add(Line("Начислено", totals.Sum(total => total.Accrued)));
        SummaryPanel.Children.Add(Line("Выплачено", totals.Sum(total => total.Paid)));
        SummaryPanel.Children.Add(Line("К выплате", totals.Sum(total => total.Unpaid), true));
        SummaryPanel.Children.Add(Line("Штрафы", totals.Sum(total => total.Penalties)));
        // With no totals, the summary still shows its zero lines and the rows panel shows a single
        // message.
        if (totals.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "За период начислений нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24),
            });
            return;
        }
        foreach (var total in totals)
            RowsPanel.Children.Add(Card(total, records));
    }

    private Border Card(StaffSalaryTotals totals, IReadOnlyList<SalaryRecord> records)
    {
        var content = new StackPanel { Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = totals.StaffName,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush"),
        });
        content.Children.Add(Line("Начислено", totals.Accrued));
        content.Children.Add(Line("Выплачено", totals.Paid));
        content.Children.Add(Line("К выплате", totals.Unpaid, true));
        // The penalties line is left out of a card at zero, while the summary always shows it.
        if (totals.Penalties != 0)
            content.Children.Add(Line("Штрафы", totals.Penalties));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The Tag holds the staff id that both click handlers read back; the pay button is
        // disabled when nothing is unpaid.
        var payButton = new Button { Content = "Отметить выплату", Tag = totals.StaffId, IsEnabled = totals.Unpaid != 0 };
        payButton.Click += PayButton_Click;
        actions.Children.Add(payButton);
        var historyButton = new Button { Content = "История", Tag = totals.StaffId };
        historyButton.Click += HistoryOfStaffButton_Click;
        actions.Children.Add(historyButton);
        content.Children.Add(actions);
        // The note appears when any record of this staff member in the period still has
        // PendingUpload set.
        if (records.Any(record => record.StaffId == totals.StaffId && record.PendingUpload))
            content.Children.Add(new TextBlock { Text = "Есть неотправленные записи", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"] });

        return new Border
        {
            Child = content,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    private async void PayButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern needs a string Tag, so only the buttons built in Card reach the
        // rest of the handler.
        if (sender is not Button { Tag: string staffId }
            || _session is null
            || _snapshot is null)
            return;
        var (from, to) = Period();
        // Unpaid records are recomputed from the snapshot using the period selected at click time,
        // not the totals shown on the card.
        var unpaid = SalaryRules.InPeriod(_snapshot.Records, from, to)
            .Where(record => record.StaffId == staffId && !record.IsPaid)
            .ToArray();
        if (unpaid.Length == 0) return;
        // For example, three unpaid records of 1000, 2000 and 500 give Money(3500), and the dialog
        // reports 3 records.
        var total = SalaryRules.Money(unpaid.Sum(record => record.Amount));
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Отметить выплату?",
            Content = $"{unpaid.Length} записей на {total} будут помечены выплаченными.",
            PrimaryButtonText = "Отметить",
            CloseButtonText = "Отмена",
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // After submitting, the page reloads so the snapshot and cards show the updated paid
        // state.
        var result = await Coordinator().MarkPaidAsync(_session, unpaid);
        StateText.Text = result.Success ? "Выплата поставлена в очередь отправки" : result.ErrorMessage ?? "Не вышло";
        await ReloadAsync();
    }

    /// <summary>
    /// Every amount passes through SalaryRules.Money, so summary, cards and dialog use the same
    /// format.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock Line(
        string title,
        long amount,
        bool bold = false) =>
        new()
        {
            Text = title + ": " + SalaryRules.Money(amount),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };

    /// <summary>
    /// Only re-filters the current snapshot; no data is fetched.
    /// </summary>
    private void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Render();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void RatesButton_Click(object sender, RoutedEventArgs e) =>
        RatesRequested?.Invoke(this, EventArgs.Empty);

    private void StaffButton_Click(object sender, RoutedEventArgs e) =>
        StaffSettingsRequested?.Invoke(this, EventArgs.Empty);

    private void PenaltiesButton_Click(object sender, RoutedEventArgs e) =>
        PenaltiesRequested?.Invoke(this, EventArgs.Empty);

    private void HistoryButton_Click(object sender, RoutedEventArgs e) =>
        HistoryRequested?.Invoke(null);

    private void HistoryOfStaffButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string staffId })
            HistoryRequested?.Invoke(staffId);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) =>
        BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call asks App for a new coordinator instead of keeping one on the page.
    /// </summary>
    private static SalaryCoordinator Coordinator() =>
        ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator();

    private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() =>
        ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;

    private static SolidColorBrush Brush(string key) =>
        (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
