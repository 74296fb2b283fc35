/*
 * Shows and edits the Telegram mailing settings for a signed-in session. On navigation the page
 * checks the role against TelegramRules and the admin gate, builds the field rows in code, then
 * loads the settings through the coordinator. The last loaded TelegramView is kept in _view and is
 * the base for saving, so a save is refused until one load has succeeded. A successful save starts
 * a fresh load, which clears the token box again and refreshes _view. Load and save each disable
 * their own button while the call is pending and re-enable it in a finally block.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Telegram;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Администрирование Telegram-рассылки: доступ по роли и открытому коду защиты.
/// </summary>
public sealed partial class TelegramSettingsPage : Page
{
    /// <summary>
    /// The chat boxes, toggles and token box are created once with the page and placed into
    /// RowsPanel in OnNavigatedTo rather than declared in XAML.
    /// </summary>
    private readonly TextBox _chatDefault = new() { Header = "Общий чат" };
    private readonly TextBox _chatAdmins = new() { Header = "Чат администраторов" };
    private readonly TextBox _chatManagers = new() { Header = "Чат менеджеров" };
    private readonly TextBox _chatCrew = new() { Header = "Чат бригады" };
    private readonly TextBox _chatWarehouse = new() { Header = "Чат склада" };
    private readonly PasswordBox _token = new()
    {
        Header = "Токен бота",
        PasswordRevealMode = PasswordRevealMode.Peek,
    };
    private readonly ToggleSwitch _mailing = new() { Header = "Рассылка включена" };
    private readonly ToggleSwitch _crewPhones = new() { Header = "Передавать бригаде телефоны" };
    /// <summary>
    /// Taken from the navigation parameter; when the parameter is not an AuthSession it stays null,
    /// the role falls back to Unknown and ReloadAsync stops with a message.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Result of the last successful load; it keeps its previous value when a load throws, and is
    /// null until the first load succeeds.
    /// </summary>
    private TelegramView? _view;

    /// <summary>
    /// Создаёт страницу.
    /// </summary>
    public TelegramSettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Событие возврата на панель администрирования.
    /// </summary>
    public event EventHandler? BackRequested;

    /// <inheritdoc />
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? UserRole.Unknown;
        // Both checks must pass: TelegramRules.CanEdit for the role and the admin gate being open
        // for that role. On denial the method returns here, so no load happens and _view stays
        // null.
        if (!TelegramRules.CanEdit(role) || !Gate().IsOpen(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // The order of this array is the order of the rows on screen; the explanatory note below
        // is appended after the token box.
        foreach (FrameworkElement element in new FrameworkElement[]
        {
            _chatDefault,
            _chatAdmins,
            _chatManagers,
            _chatCrew,
            _chatWarehouse,
            _mailing,
            _crewPhones,
            _token,
        })
        {
            RowsPanel.Children.Add(element);
        }

        RowsPanel.Children.Add(new TextBlock
        {
            Text = "Токен остаётся на этой машине и в общий документ настроек не пишется: его "
                + "читал бы любой вошедший сотрудник. Пустое поле оставляет прежний токен.",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            TextWrapping = TextWrapping.Wrap,
        });

        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        // Refresh is disabled while the load is pending, so the button cannot start a second load;
        // the finally block turns it back on whether the load succeeded, reported an error or
        // threw.
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            TelegramView view = await Coordinator().LoadAsync(_session);
            _view = view;
            TelegramSettings settings = _view.Settings;
            // Null chat values from the stored settings are shown as empty boxes; Trimmed turns
            // empty boxes back into null on save.
            _chatDefault.Text = settings.ChatDefault ?? string.Empty;
            _chatAdmins.Text = settings.ChatAdmins ?? string.Empty;
            _chatManagers.Text = settings.ChatManagers ?? string.Empty;
            _chatCrew.Text = settings.ChatCrew ?? string.Empty;
            _chatWarehouse.Text = settings.ChatWarehouse ?? string.Empty;
            _mailing.IsOn = settings.MailingEnabled;
            _crewPhones.IsOn = settings.CrewPhonesEnabled;
            // The box is cleared on every load, so the stored token is not placed into the control
            // and is only kept in _view.Settings.BotToken.
            _token.Password = string.Empty;
            // When the token comes from an environment variable the box is disabled and stays
            // empty, so a save sends the token from the last load unchanged.
            _token.IsEnabled = !_view.TokenFromEnvironment;
            // A load error message from the view takes priority, then the environment-token
            // notice, then the ready text.
            StateText.Text = _view.ErrorMessage ?? (_view.TokenFromEnvironment
                ? "Токен задан переменной окружения — поле недоступно" : "Готово");
        }
        catch (Exception exception)
        {
            // A thrown load leaves the boxes and _view as they were; only the exception message
            // goes to diagnostics.
            StateText.Text = "Не удалось загрузить настройки.";
            UiDiagnostics.Write("TelegramSettingsPage: " + exception.Message);
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        if (_view is null)
        {
            StateText.Text = "Настройки не загружены — сохранение недоступно.";
            return;
        }

        // Save is disabled until the call returns; if SaveAsync throws, the error is shown and the
        // button is enabled again.
        SaveButton.IsEnabled = false;
        StateText.Text = "Сохранение...";
        // A blank token box reuses the token from the last load; saving is refused until a load
        // has succeeded.
        TelegramCommandResult result;
        try
        {
            // Each chat box is trimmed and blank input becomes null, so "  abc " is sent as "abc"
            // and "   " as null.
            result = await Coordinator().SaveAsync(_session, new TelegramSettings(
            ChatDefault: Trimmed(_chatDefault.Text),
            ChatAdmins: Trimmed(_chatAdmins.Text),
            ChatManagers: Trimmed(_chatManagers.Text),
            ChatCrew: Trimmed(_chatCrew.Text),
            ChatWarehouse: Trimmed(_chatWarehouse.Text),
            MailingEnabled: _mailing.IsOn,
            BotToken: string.IsNullOrWhiteSpace(_token.Password)
                ? _view?.Settings.BotToken
                : _token.Password.Trim(),
            CrewPhonesEnabled: _crewPhones.IsOn));
        }
        catch (Exception exception)
        {
            // On an exception the method returns here after finally re-enables Save, so no reload
            // happens and _view keeps the earlier settings.
            StateText.Text = "Не удалось сохранить";
            UiDiagnostics.Write("TelegramSettingsPage: " + exception.Message);
            return;
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }

        // A failed result with no message falls back to the generic text; only a successful save
        // reloads, which also clears the typed token from the box.
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не удалось сохранить";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private static string? Trimmed(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Asks App for a coordinator on each call; the page holds no reference to it between load and
    /// save.
    /// </summary>
    private static Application.Telegram.TelegramCoordinator Coordinator()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateTelegramCoordinator();
    }

    /// <summary>
    /// The gate is a property of App, so this page checks the same object that TriggerAlertsPage
    /// checks.
    /// </summary>
    private static Application.Security.AdminGateCoordinator Gate()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
