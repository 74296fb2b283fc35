/*
 * Shows salary records for one staff member, or for all staff, over a period the user picks.
 * Navigation supplies the session and an optional staff id, and a role check decides between an
 * access-denied panel and the content. ReloadAsync first shows any cached snapshot, then replaces
 * it with the loaded result. Render filters the current snapshot by period and staff, then builds
 * a summary line and one card per record. Order buttons on cards raise OrderRequested with the
 * order id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Salary;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;

namespace FuneralCRM.WinUI;

/// <summary>
/// Navigation parameter pairing the session with an optional staff id, where a null id means all
/// staff.
/// </summary>
public sealed class WorkHistoryParameter
{
    public WorkHistoryParameter(AuthSession session, string? staffId)
    {
        Session = session;
        StaffId = staffId;
    }

    public AuthSession Session { get; }

    public string? StaffId { get; }
}

public sealed partial class StaffWorkHistoryPage : Page
{
    AuthSession? _session;
    string? _staffId;
    /// <summary>
    /// Last snapshot shown, either cached or freshly loaded; Render and Subtitle read it.
    /// </summary>
    SalarySnapshot? _snapshot;
    /// <summary>
    /// Created in OnNavigatedTo only after the access check passes, which is why Render reads it
    /// through a null-conditional.
    /// </summary>
    ComboBox _periodBox = null!;
    /// <summary>
    /// Source for the load in flight; it is replaced on every reload and cancelled on leaving the
    /// page, so late results are dropped.
    /// </summary>
    CancellationTokenSource? _loadCancellation;

    public StaffWorkHistoryPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;
    public event Action<long>? OrderRequested;

    /// <summary>
    /// A bare AuthSession is also accepted; in that case _staffId keeps its current value, which is
    /// null on a fresh page and therefore means all staff.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is WorkHistoryParameter parameter)
        {
            _session = parameter.Session;
            _staffId = parameter.StaffId;
        }
        else
        {
            _session = e.Parameter as AuthSession;
        }

        // With no session the role falls back to the enum default and goes through the same gate
        // check.
        var role = _session?.Role ?? default(UserRole);
        if (!SalaryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Items are added in enum order, so Render can cast the selected index straight back to
        // SalaryPeriodKind; index 0 becomes the first enum value.
        _periodBox = new ComboBox { Header = "Период", MinWidth = 180 };
        foreach (SalaryPeriodKind period in Enum.GetValues<SalaryPeriodKind>())
        {
            _periodBox.Items.Add(SalaryPeriods.Title(period));
        }

        // Starts on the fourth entry in enum order.
        _periodBox.SelectedIndex = 3;
        _periodBox.SelectionChanged += PeriodBox_SelectionChanged;
        ToolsPanel.Children.Add(_periodBox);

        await ReloadAsync();
    }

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

        // Cancelling the previous source first means a second refresh stops the earlier load.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            // A cached snapshot is rendered before the live load so rows appear early, while the
            // status text keeps the loading message until LoadAsync returns.
            if (await coordinator.CachedAsync(_session, token) is { } cached && !token.IsCancellationRequested)
            {
                _snapshot = cached;
                Render();
            }

            var result = await coordinator.LoadAsync(_session, token);
            // After navigating away or a newer reload, the result is discarded without touching
            // the UI.
            if (token.IsCancellationRequested) return;
            _snapshot = result.Snapshot;
            // An error message replaces the subtitle, but the snapshot returned with it is still
            // rendered.
            StateText.Text = result.ErrorMessage ?? Subtitle();
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // After navigating away the source is null, so the button is left unchanged.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Uses the name from the first record matching the staff id, and falls back to a generic label
    /// when no record matches or the name is empty.
    /// </summary>
    string Subtitle()
    {
        if (_staffId is null) return "Все сотрудники";
        return _snapshot?.Records.FirstOrDefault(record => record.StaffId == _staffId)?.StaffName is { Length: > 0 } name
            ? name
            : "Сотрудник";
    }

    void Render()
    {
        RowsPanel.Children.Clear();
        // A SelectedIndex of -1 is clamped to 0. The range is computed from the current UTC time,
        // so a later re-render can shift it.
        var (from, to) = SalaryPeriods.Range((SalaryPeriodKind)Math.Max(0, _periodBox?.SelectedIndex ?? 0), DateTimeOffset.UtcNow);
        var records = SalaryRules.InPeriod(_snapshot?.Records ?? Array.Empty<SalaryRecord>(), from, to)
            .Where(record => _staffId is null || record.StaffId == _staffId)
            .ToArray();
        if (records.Length == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "За период записей нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24),
            });
            return;
        }

        // Accrued counts every record in the period, while payout counts only unpaid ones. For
        // example, 100 paid plus 50 unpaid gives accrued 150 and payout 50.
        var accrued = records.Sum(record => record.Amount);
        var payout = records.Where(record => !record.IsPaid).Sum(record => record.Amount);
        RowsPanel.Children.Add(new TextBlock
        {
            Text = $"Записей: {records.Length} · Начислено: {SalaryRules.Money(accrued)} · " +
                $"К выплате: {SalaryRules.Money(payout)}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var record in records)
        {
            RowsPanel.Children.Add(Card(record));
        }
    }

    Border Card(SalaryRecord record)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = SalaryRecordTypes.Title(record.Type) + ": " + SalaryRules.Money(record.Amount),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush"),
        });
        // The staff name is shown only in the all-staff view.
        if (_staffId is null)
        {
            panel.Children.Add(new TextBlock { Text = record.StaffName });
        }

        if (!string.IsNullOrWhiteSpace(record.Description))
        {
            panel.Children.Add(new TextBlock
            {
                Text = record.Description,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        panel.Children.Add(Muted(SalaryRules.DateTitle(record.Date)));
        panel.Children.Add(Muted(record.IsPaid ? "Выплачено" : "Ожидает выплаты"));
        if (record.PendingUpload)
        {
            panel.Children.Add(Muted("Ожидает отправки"));
        }

        // The order id is stored in Tag so that one handler serves every card.
        if (record.OrderId is { } orderId)
        {
            var orderButton = new Button
            {
                Content = $"Заказ №{orderId}",
                Tag = orderId,
                Margin = new Thickness(0, 6, 0, 0),
            };
            orderButton.Click += OrderButton_Click;
            panel.Children.Add(orderButton);
        }

        return new Border
        {
            Child = panel,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    void OrderButton_Click(object sender, RoutedEventArgs e)
    {
        // Matches only when Tag holds a boxed long.
        if (sender is Button { Tag: long orderId })
        {
            OrderRequested?.Invoke(orderId);
        }
    }

    /// <summary>
    /// Changing the period re-filters the snapshot already loaded, without reloading.
    /// </summary>
    void PeriodBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Render();

    static TextBlock Muted(string text) => new()
    {
        Text = text,
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
    };

    async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Each call creates a new coordinator, and ReloadAsync uses one instance for both the cached
    /// and the live load.
    /// </summary>
    static SalaryCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator();
    static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
