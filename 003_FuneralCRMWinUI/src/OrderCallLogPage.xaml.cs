/*
 * Shows the call history of one order, reached by navigation that carries a session and order id.
 * On arrival the page asks the call log rules whether the user's role may open it, passing whether
 * the admin gate is open for that role. A denied user gets the access-denied panel and nothing is
 * loaded. Otherwise a call log coordinator is created and ReloadAsync runs. ReloadAsync loads the
 * ATS settings for the recordings base URL, fetches the order's calls, and rebuilds the row list
 * through CallRowFactory. Refresh reruns the same load, and Back only raises BackRequested for the
 * host to handle.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Ats;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Навигационный параметр экрана истории звонков заказа: сессия + идентификатор заказа.
/// </summary>
public sealed record OrderCallLogParameter(AuthSession Session, long OrderId);

/// <summary>
/// История звонков заказа. Список звонков по заказу; строка каждого звонка вместе с панелью
/// записей строится через <c>CallRowFactory</c>. Доступ проверяется правилами истории звонков
/// с учётом административного шлюза.
/// </summary>
public sealed partial class OrderCallLogPage : Page
{
    private AuthSession? _session;
    private CallLogCoordinator? _coordinator;
    private string? _recordingsBaseUrl;
    private long _orderId;

    public OrderCallLogPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        var parameter = e.Parameter as OrderCallLogParameter;
        _session = parameter?.Session;
        // A missing or wrongly typed parameter leaves the order id at 0, which ReloadAsync reports
        // as no order selected.
        _orderId = parameter?.OrderId ?? 0;
        // Without a session the role falls back to 0, and that is the value checked against the
        // rules and the gate.
        var role = _session?.Role ?? 0;
        if (!CallLogRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ContentPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }
        // The coordinator is created only after the access check passes, so on the denied path it
        // stays null.
        _coordinator = ((App)Microsoft.UI.Xaml.Application.Current).CreateCallLogCoordinator();
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null || _coordinator is null)
        {
            StateText.Text = "Сессия недоступна.";
            return;
        }
        if (_orderId <= 0)
        {
            StateText.Text = "Заказ не выбран";
            RowsPanel.Children.Clear();
            return;
        }
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            // Settings are reloaded on every refresh, so each row gets the current recordings base
            // URL.
            var settings = await Settings().LoadAsync(_session);
            _recordingsBaseUrl = settings.Settings.AsteriskBaseUrl;
            var view = await _coordinator.OfOrderAsync(_session, _orderId);

            RowsPanel.Children.Clear();
            if (view.Calls.Count == 0)
            {
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = "Звонков по этому заказу нет.",
                    FontSize = 16,
                    Margin = new Microsoft.UI.Xaml.Thickness(8, 16, 8, 16),
                });
            }
            foreach (var call in view.Calls)
            {
                RowsPanel.Children.Add(CallRowFactory.Build(
                    call, _session, _recordingsBaseUrl, _coordinator));
            }
            // A non-null ErrorMessage replaces the summary; with no error, order 42 with 3 calls
            // shows the order number 42 and a count of 3.
            StateText.Text = view.ErrorMessage
                ?? $"Заказ №{_orderId} · звонков: {view.Calls.Count}";
        }
        finally
        {
            // Refresh is re-enabled even if a load throws, so the user can retry.
            RefreshButton.IsEnabled = true;
        }
    }

    private async void RefreshButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private static AtsSettingsCoordinator Settings() => ((App)Microsoft.UI.Xaml.Application.Current).CreateAtsSettingsCoordinator();

    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
}
