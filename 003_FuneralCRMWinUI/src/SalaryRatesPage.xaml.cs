/*
 * Shows the salary rate configurations as cards and lets permitted users add or edit them. On
 * navigation it takes an AuthSession from the parameter and checks access through SalaryRules and
 * the app's admin gate. If access is denied it shows the denied panel; otherwise it adds an add
 * button and loads data. ReloadAsync stores the coordinator's snapshot in _snapshot, and Render
 * rebuilds one card per config from it. Edits go through a ContentDialog whose text is converted
 * to kopecks and fractional shares before SaveConfigAsync, and a successful save reloads. One
 * cancellation source, shared by reloads and leaving the page, stops a superseded load from
 * updating the page.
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
using System.Globalization;

namespace FuneralCRM.WinUI;

public sealed partial class SalaryRatesPage : Page
{
    /// <summary>
    /// Null when the navigation parameter is not an AuthSession, which blocks both loading and
    /// saving.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Last loaded snapshot, read by Render and by EditButton_Click to find the config behind a
    /// card.
    /// </summary>
    private SalarySnapshot? _snapshot;
    /// <summary>
    /// Recreated on every reload and cancelled when the page is left.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public SalaryRatesPage() => InitializeComponent();

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // A missing session maps to UserRole.Unknown, so the access check still runs and decides.
        var role = _session?.Role ?? UserRole.Unknown;
        if (!SalaryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Created in code only after access is granted, so denied users never get an add button.
        var button = new Button { Content = "Добавить ставку" };
        button.Click += AddButton_Click;
        ToolsPanel.Children.Add(button);
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling makes an in-flight ReloadAsync return without rendering. Because the field is
        // then null, its finally block leaves refresh disabled.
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

        // Cancels the previous load so only the newest result is rendered. The older call sees its
        // token cancelled and returns.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session, token);
            // Covers a load that completes normally after cancellation; its result is dropped
            // instead of overwriting newer state.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _snapshot = view.Snapshot;
            // The view's error message takes priority in the status text, but its snapshot is
            // still stored and rendered.
            StateText.Text = view.ErrorMessage ?? $"Ставок: {view.Snapshot.Configs.Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Refresh stays disabled when the current source was cancelled or cleared by leaving
            // the page.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // A null snapshot is treated as an empty list, so the placeholder is shown.
        var configs = _snapshot?.Configs ?? Array.Empty<SalaryConfig>();
        if (configs.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Ставок нет",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });

            return;
        }

        foreach (var config in configs)
        {
            RowsPanel.Children.Add(Card(config));
        }
    }

    private Border Card(SalaryConfig config)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(config.DisplayName) ? config.ServiceType : config.DisplayName,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush")
        });
        // ServiceType is always shown here; the title above falls back to it when DisplayName is
        // blank.
        panel.Children.Add(new TextBlock { Text = "Вид работы: " + config.ServiceType });
        panel.Children.Add(new TextBlock { Text = "Фикс: " + SalaryRules.Money(config.FixedAmount) });
        panel.Children.Add(new TextBlock
        {
            Text = $"От заказа: {Percent(config.PercentOfOrder)} · От услуг: {Percent(config.PercentOfService)}"
        });

        if (!config.IsActive)
        {
            panel.Children.Add(Muted("Отключена"));
        }

        if (config.PendingUpload)
        {
            panel.Children.Add(Muted("Ожидает отправки"));
        }

        // The Tag carries the config Id, which EditButton_Click matches against _snapshot.
        var edit = new Button { Content = "Изменить", Tag = config.Id, Margin = new Thickness(0, 6, 0, 0) };
        edit.Click += EditButton_Click;
        panel.Children.Add(edit);

        return new Border
        {
            Child = panel,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1)
        };
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e) => await EditAsync(null);

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: long id })
        {
            // If the id is no longer in the snapshot, FirstOrDefault yields null and the dialog
            // opens as a new rate.
            await EditAsync(_snapshot?.Configs.FirstOrDefault(c => c.Id == id));
        }
    }

    /// <summary>
    /// A null config means a new rate: empty text, zero amounts, the toggle on, and Id 0 on save.
    /// </summary>
    private async Task EditAsync(SalaryConfig? config)
    {
        if (_session is null)
        {
            return;
        }

        var service = new TextBox { Header = "Вид работы (код)", Text = config?.ServiceType ?? string.Empty };
        var display = new TextBox { Header = "Название", Text = config?.DisplayName ?? string.Empty };
        // Amounts are kept in kopecks. For example, 150050 is shown as "1500.5".
        var fixedAmount = new TextBox { Header = "Фикс, руб.", Text = Amount(config?.FixedAmount ?? 0) };
        var orderPercent = new TextBox { Header = "% от заказа", Text = PercentValue(config?.PercentOfOrder ?? 0) };
        var servicePercent = new TextBox { Header = "% от услуг", Text = PercentValue(config?.PercentOfService ?? 0) };
        var active = new ToggleSwitch { Header = "Активна", IsOn = config?.IsActive ?? true };
        var panel = new StackPanel { Spacing = 10 };
        foreach (FrameworkElement item in new FrameworkElement[] { service, display, fixedAmount, orderPercent, servicePercent, active })
        {
            panel.Children.Add(item);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = config is null ? "Новая ставка" : "Ставка",
            Content = new ScrollViewer { Content = panel, MaxHeight = 480 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Keeps the existing Id, or 0 for a new rate. Stamps the current UTC time and passes false
        // as the last argument, which Card shows as PendingUpload.
        var result = await Coordinator().SaveConfigAsync(
            _session,
            new SalaryConfig(
                config?.Id ?? 0,
                service.Text,
                display.Text,
                ParseAmount(fixedAmount.Text),
                ParsePercent(orderPercent.Text),
                ParsePercent(servicePercent.Text),
                active.IsOn,
                DateTimeOffset.UtcNow,
                false));
        StateText.Text = result.Success ? "Ставка поставлена в очередь отправки" : result.ErrorMessage ?? "Не вышло";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Removes all whitespace, turns a comma into a dot and parses invariantly, then converts to
    /// kopecks rounding away from zero. For example, "1 500,505" becomes 1500.505, which gives
    /// 150051. Unparsable text gives 0.
    /// </summary>
    private static long ParseAmount(string? text)
    {
        if (!decimal.TryParse(string.Concat((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c))).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var rubles))
        {
            return 0;
        }

        return (long)Math.Round(rubles * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Trims the text, turns a comma into a dot, clamps to 0..100 and returns a share of 1. For
    /// example, "12,5" gives 0.125 and "150" gives 1. Unparsable text gives 0.
    /// </summary>
    private static double ParsePercent(string? text)
    {
        if (!double.TryParse((text ?? string.Empty).Replace(',', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 100) / 100;
    }

    /// <summary>
    /// Invariant culture writes a dot, which ParseAmount reads back, so the value round-trips
    /// through the dialog.
    /// </summary>
    private static string Amount(long kopecks) => (kopecks / 100m).ToString("0.##", CultureInfo.InvariantCulture);

    private static string PercentValue(double share) => (share * 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Display only: ru-RU uses a decimal comma, so 0.125 is shown as "12,5%".
    /// </summary>
    private static string Percent(double share) => (share * 100).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + "%";

    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
    };

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A new coordinator is requested from App on every call.
    /// </summary>
    private static SalaryCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator();

    private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;

    /// <summary>
    /// The cast throws if the resource under the key is not a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
