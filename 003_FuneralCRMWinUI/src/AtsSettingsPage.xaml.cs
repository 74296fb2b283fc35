/*
 * Lets a permitted user view and edit ATS settings, then check that the ATS server can be reached.
 * On navigation the page checks the user's role against the admin gate; if access is refused, it
 * shows only the denial panel. Otherwise it fills the combo boxes, adds the toolbar buttons,
 * places its code-built controls into cards and loads the settings through the coordinator. Apply
 * writes a settings record into the controls, and Collect reads them back over the last loaded
 * record for saving. A health check runs after every load and on demand, and leaving the page is
 * left to the host through two events.
 */
using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class AtsSettingsPage : Page
{
    /// <summary>
    /// Raised by the back button; the page does not navigate on its own, so the subscriber decides
    /// where to go.
    /// </summary>
    public event EventHandler? BackRequested;
    /// <summary>
    /// Raised by the routing button that OnNavigatedTo adds; the subscriber handles the navigation.
    /// </summary>
    public event EventHandler? RoutingRequested;

    /// <summary>
    /// Taken from the navigation parameter; it is null when the parameter is not an AuthSession,
    /// and then reload and save stop early.
    /// </summary>
    private AuthSession? _session;

    /// <summary>
    /// Placeholder until the first load replaces it; its timeout of 25 matches the fallback in
    /// Collect, which builds on whatever record is held here.
    /// </summary>
    private AtsSettings _settings = new(false, null, null, null, 25,
        RouteTarget.Admin, null, null, false, RouteTarget.Admin, null, null,
        FutureCallsMode.Responsible, true, true, true, null, false);

    /// <summary>
    /// Controls are built in code and kept for the page's lifetime; Render places them, while Apply
    /// and Collect move values between them and the settings record.
    /// </summary>
    private readonly ToggleSwitch _enabled = new() { Header = "АТС включена" };
    private readonly TextBox _adminPhone = new() { Header = "Телефон администратора" };
    private readonly TextBox _secondAdminPhone = new() { Header = "Второй администратор" };
    private readonly TextBox _managerPhone = new() { Header = "Телефон менеджера" };
    /// <summary>
    /// The 10–120 range bounds the spinner, yet the value read back is NaN when the box is cleared,
    /// which Collect handles.
    /// </summary>
    private readonly NumberBox _timeout = new()
    {
        Header = "Таймаут дозвона, секунд", Minimum = 10, Maximum = 120,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
    };
    /// <summary>
    /// Filled from RouteTarget in enum order, so the selected index stands for the enum value in
    /// Apply and Collect.
    /// </summary>
    private readonly ComboBox _unknownRoute = new() { Header = "Незнакомый номер" };
    private readonly TextBox _unknownStaffId = new() { Header = "Идентификатор сотрудника" };
    private readonly TextBox _unknownPhone = new() { Header = "Номер для переадресации" };
    private readonly ToggleSwitch _manualEnabled = new() { Header = "Ручной режим: все звонки одному адресату" };
    private readonly ComboBox _manualTarget = new() { Header = "Адресат ручного режима" };
    private readonly TextBox _manualStaffId = new() { Header = "Идентификатор сотрудника" };
    private readonly TextBox _manualPhone = new() { Header = "Номер для переадресации" };
    /// <summary>
    /// Filled from FutureCallsMode in the same way, so the index equals the enum value.
    /// </summary>
    private readonly ComboBox _futureMode = new() { Header = "Звонки после закрытия заказа" };
    private readonly ToggleSwitch _callbackTask = new() { Header = "Задача «Перезвонить» при пропущенном" };
    private readonly ToggleSwitch _blacklist = new() { Header = "Чёрный список включён" };
    private readonly ToggleSwitch _popup = new() { Header = "Всплывающее окно звонка на телефонах" };
    private readonly TextBox _baseUrl = new() { Header = "Адрес сервера АТС" };
    /// <summary>
    /// Cleared and refilled by each health check.
    /// </summary>
    private readonly StackPanel _healthPanel = new() { Spacing = 6 };
    /// <summary>
    /// Its text depends only on the TokenConfigured flag; no token value is shown.
    /// </summary>
    private readonly TextBlock _tokenText = new() { TextWrapping = TextWrapping.Wrap };

    public AtsSettingsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? FuneralCRM.Domain.Security.UserRole.Unknown;
        // Access needs both the role and the gate's open state for that role; on refusal nothing
        // is populated and no load starts.
        if (!AtsRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Enum.GetValues returns values sorted by number, so index i in both lists is the i-th
        // value; the index casts line up only while RouteTarget values run 0, 1, 2… with no gaps.
        foreach (var target in Enum.GetValues<RouteTarget>())
        {
            _unknownRoute.Items.Add(AtsRules.TargetLabel(target));
            _manualTarget.Items.Add(AtsRules.TargetLabel(target));
        }
        foreach (var mode in Enum.GetValues<FutureCallsMode>()) _futureMode.Items.Add(AtsRules.FutureModeLabel(mode));

        // These buttons exist only for users who passed the access check above.
        var save = new Button { Content = "Сохранить", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryButtonStyle"] };
        save.Click += SaveButton_Click;
        ToolsPanel.Children.Add(save);
        var health = new Button { Content = "Проверить связь" };
        health.Click += HealthButton_Click;
        ToolsPanel.Children.Add(health);
        var routing = new Button { Content = "Маршрутизация" };
        routing.Click += (_, _) => RoutingRequested?.Invoke(this, EventArgs.Empty);
        ToolsPanel.Children.Add(routing);

        // Render runs first so the controls are on screen before ReloadAsync writes values into
        // them.
        Render();
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }
        // Refresh stays disabled while loading, and the finally block turns it back on even if the
        // load or the health check throws.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session);
            _settings = view.Settings;
            Apply(_settings);
            // An error message from the coordinator takes priority over the on/off status, but the
            // returned settings are still applied.
            StateText.Text = view.ErrorMessage
                             ?? (_settings.Enabled ? "АТС включена" : "АТС выключена");
            // The check uses the URL that was just applied, so its result matches the loaded
            // settings.
            await CheckHealthAsync();
        }
        finally { RefreshButton.IsEnabled = true; }
    }

    private void Apply(AtsSettings settings)
    {
        _enabled.IsOn = settings.Enabled;
        // Null becomes empty text, and Collect reads it back as "", so an unchanged null field is
        // saved as an empty string.
        _adminPhone.Text = settings.AdminPhone ?? string.Empty;
        _secondAdminPhone.Text = settings.SecondAdminPhone ?? string.Empty;
        _managerPhone.Text = settings.ManagerPhone ?? string.Empty;
        _timeout.Value = settings.NoAnswerTimeout;
        // The enum value is used directly as the index; a route whose value is 2 selects the third
        // label.
        _unknownRoute.SelectedIndex = (int)settings.UnknownCallerRoute;
        _unknownStaffId.Text = settings.UnknownCallerStaffId ?? string.Empty;
        _unknownPhone.Text = settings.UnknownCallerPhone ?? string.Empty;
        _manualEnabled.IsOn = settings.ManualOverrideEnabled;
        _manualTarget.SelectedIndex = (int)settings.ManualOverrideTarget;
        _manualStaffId.Text = settings.ManualOverrideStaffId ?? string.Empty;
        _manualPhone.Text = settings.ManualOverridePhone ?? string.Empty;
        _futureMode.SelectedIndex = (int)settings.FutureCallsMode;
        _callbackTask.IsOn = settings.CreateCallbackTaskOnMissed;
        _blacklist.IsOn = settings.BlacklistEnabled;
        _popup.IsOn = settings.PopupEnabled;
        _baseUrl.Text = settings.AsteriskBaseUrl ?? string.Empty;
        // Only the flag comes from the server; the message tells the user the token is managed
        // there.
        _tokenText.Text = settings.TokenConfigured
            ? "Токен доступа к АТС задан на сервере. Windows его не читает и не меняет."
            : "Токен доступа к АТС на сервере не задан. Записи разговоров могут не открыться.";
    }

    private void Render()
    {
        // Clearing first keeps the panel to the five cards built below.
        RowsPanel.Children.Clear();
        var phones = new StackPanel { Spacing = 10 };
        phones.Children.Add(_enabled);
        phones.Children.Add(_adminPhone);
        phones.Children.Add(_secondAdminPhone);
        phones.Children.Add(_managerPhone);
        phones.Children.Add(_timeout);
        RowsPanel.Children.Add(Card("Телефоны и дозвон", phones));

        var routing = new StackPanel { Spacing = 10 };
        routing.Children.Add(_unknownRoute);
        routing.Children.Add(_unknownStaffId);
        routing.Children.Add(_unknownPhone);
        routing.Children.Add(_futureMode);
        RowsPanel.Children.Add(Card("Куда направлять звонки", routing));

        var manual = new StackPanel { Spacing = 10 };
        manual.Children.Add(_manualEnabled);
        manual.Children.Add(_manualTarget);
        manual.Children.Add(_manualStaffId);
        manual.Children.Add(_manualPhone);
        // Muted note under the manual-mode controls explaining what the override does.
        manual.Children.Add(new TextBlock
        {
            Text = "Ручной режим отменяет поиск ответственного по заказу: все звонки уходят одному адресату.",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"], TextWrapping = TextWrapping.Wrap
        });
        RowsPanel.Children.Add(Card("Ручной режим", manual));

        var behaviour = new StackPanel { Spacing = 10 };
        behaviour.Children.Add(_callbackTask);
        behaviour.Children.Add(_blacklist);
        behaviour.Children.Add(_popup);
        RowsPanel.Children.Add(Card("Поведение приложений", behaviour));

        var connection = new StackPanel { Spacing = 10 };
        connection.Children.Add(_baseUrl);
        _tokenText.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"];
        connection.Children.Add(_tokenText);
        connection.Children.Add(_healthPanel);
        RowsPanel.Children.Add(Card("Сервер АТС", connection));
    }

    /// <summary>
    /// Does nothing without a session; the status text shows progress, then the outcome.
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        StateText.Text = "Сохранение...";
        var result = await Coordinator().SaveAsync(_session, Collect());
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не удалось сохранить";
        // A reload after success shows the stored values and reruns the health check; after a
        // failure the user's edits stay in the form.
        if (result.Success) await ReloadAsync();
    }

    /// <summary>
    /// The with expression copies _settings and overrides each edited field, so fields not listed
    /// keep their loaded values; a NaN timeout becomes 25, other values are truncated (45.9 → 45),
    /// and a combo with no selection (-1) maps to index 0, the first enum value.
    /// </summary>
    private AtsSettings Collect() => _settings with
    {
        Enabled = _enabled.IsOn,
        AdminPhone = _adminPhone.Text,
        SecondAdminPhone = _secondAdminPhone.Text,
        ManagerPhone = _managerPhone.Text,
        NoAnswerTimeout = double.IsNaN(_timeout.Value) ? 25 : (int)_timeout.Value,
        UnknownCallerRoute = (RouteTarget)Math.Max(0, _unknownRoute.SelectedIndex),
        UnknownCallerStaffId = _unknownStaffId.Text,
        UnknownCallerPhone = _unknownPhone.Text,
        ManualOverrideEnabled = _manualEnabled.IsOn,
        ManualOverrideTarget = (RouteTarget)Math.Max(0, _manualTarget.SelectedIndex),
        ManualOverrideStaffId = _manualStaffId.Text,
        ManualOverridePhone = _manualPhone.Text,
        FutureCallsMode = (FutureCallsMode)Math.Max(0, _futureMode.SelectedIndex),
        CreateCallbackTaskOnMissed = _callbackTask.IsOn,
        BlacklistEnabled = _blacklist.IsOn,
        PopupEnabled = _popup.IsOn,
        AsteriskBaseUrl = _baseUrl.Text
    };

    private async void HealthButton_Click(object sender, RoutedEventArgs e) => await CheckHealthAsync();

    /// <summary>
    /// Checks the URL currently typed rather than the saved one, so a new address can be tested
    /// before saving.
    /// </summary>
    private async Task CheckHealthAsync()
    {
        _healthPanel.Children.Clear();
        _healthPanel.Children.Add(new TextBlock { Text = "Проверяю..." });
        // The "Проверяю..." placeholder stays until this returns, then it is cleared.
        var health = await Coordinator().CheckHealthAsync(_baseUrl.Text);
        _healthPanel.Children.Clear();
        _healthPanel.Children.Add(new TextBlock
        {
            Text = AtsHealthRules.Summary(health), TextWrapping = TextWrapping.Wrap,
            Foreground = health.Ok
                ? (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]
                : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ErrorBrush"]
        });
        // One muted line per component, marked ✓ or ✗, follows the colored summary.
        foreach (var component in health.Components)
        {
            _healthPanel.Children.Add(new TextBlock
            {
                Text = $"{(component.Ok ? "✓" : "✗")} {AtsHealthRules.Label(component.Name)} — {AtsHealthRules.StatusLabel(component.Status)}",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
            });
        }
    }

    /// <summary>
    /// Wraps a section in a white, rounded, bordered box with a semibold title above its body.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Border Card(string title, StackPanel body)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        stack.Children.Add(body);
        return new Microsoft.UI.Xaml.Controls.Border
        {
            Child = stack, Padding = new Thickness(16), CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Asks App for a new coordinator on each call; the page keeps no reference to one.
    /// </summary>
    private static AtsSettingsCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateAtsSettingsCoordinator();
    /// <summary>
    /// Returns the gate held by App.
    /// </summary>
    private static FuneralCRM.Application.Security.AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
}
