/*
 * Shows where Telegram messages go and where the bot token comes from, for roles that pass both
 * TelegramRules.CanEdit and the App's admin gate. On navigation the page takes the AuthSession
 * parameter and checks access. ReloadAsync then asks a coordinator for the view and the pending
 * queue, and Render rebuilds two cards from them. _session, _view and _loadCancellation are shared
 * by these steps, and each reload cancels the one before it. The test button queues a message
 * through the coordinator, while the settings, outbox and back buttons only raise events for the
 * host.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Telegram;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class TelegramHubPage : Page
{
    /// <summary>
    /// Set only in OnNavigatedTo. It stays null when the parameter is not an AuthSession, and then
    /// ReloadAsync and the test button stop early.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// The last loaded view, which Render and TokenSource read. It stays null when access is
    /// denied, because no load starts.
    /// </summary>
    private TelegramView? _view;
    /// <summary>
    /// Belongs to the load in progress. Each ReloadAsync replaces it, and OnNavigatedFrom clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Opaque orange, used only for the shared-token warning in Render.
    /// </summary>
    private readonly SolidColorBrush _warning = new(ColorHelper.FromArgb(0xFF, 0xC5, 0x6C, 0x00));

    public TelegramHubPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The page never navigates by itself. The host subscribes to these three events and navigates
    /// from them.
    /// </summary>
    public event EventHandler? BackRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? OutboxRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;

        // Without a session the check runs with the Worker role, so a null session is judged as
        // that role.
        var role = _session?.Role ?? UserRole.Worker;
        // Both checks must pass. If either fails, the content is hidden and no load starts.
        if (!TelegramRules.CanEdit(role) || !Gate().IsOpen(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            UiDiagnostics.Write($"TelegramHubPage denied: role={role}");
            return;
        }

        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here makes an in-flight ReloadAsync return without touching the list. Nulling
        // the field keeps its finally block from re-enabling Refresh.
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

        // A newer reload supersedes an older one: the old token is cancelled, so the older
        // continuation returns early.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var coordinator = Coordinator();
            _view = await coordinator.LoadAsync(_session, token);
            // Checked after the await because a newer reload or leaving the page may have
            // cancelled this load meanwhile.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var pending = await coordinator.PendingAsync(_session, token);
            // An error message from the view takes priority over the mailing status. For example,
            // with ErrorMessage null and MailingEnabled true, the text becomes Рассылка включена.
            StateText.Text = _view.ErrorMessage
                             ?? (_view.Settings.MailingEnabled ? "Рассылка включена" : "Рассылка выключена");
            Render(pending.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is expected when a load is superseded or the page is left, so it ends
            // without any message.
            return;
        }
        finally
        {
            // Refresh stays disabled when OnNavigatedFrom has cleared the source or the current
            // source is cancelled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Rebuilds RowsPanel from scratch, so repeated reloads never stack cards. With no view, the
    /// panel is left empty.
    /// </summary>
    private void Render(int pending)
    {
        RowsPanel.Children.Clear();
        if (_view is null)
        {
            return;
        }

        var settings = _view.Settings;
        var overview = new StackPanel { Spacing = 6 };
        // Chat targets are looked up by the audience keys ADMINS and CREW.
        overview.Children.Add(Line("Чат администраторов", TelegramRules.ChatOf("ADMINS", settings)));
        overview.Children.Add(Line("Чат бригады", TelegramRules.ChatOf("CREW", settings)));
        overview.Children.Add(Line("Телефоны бригаде", settings.CrewPhonesEnabled ? "передаются" : "скрыты"));
        overview.Children.Add(Line("В очереди", pending.ToString()));
        RowsPanel.Children.Add(Card("Куда уходит", overview));

        var token = new StackPanel { Spacing = 6 };
        // A blank token replaces the source line with a notice that mailing cannot work, so
        // TokenSource is used only when a token exists.
        token.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(settings.BotToken) ? "Токен бота не задан — рассылка не работает." : TokenSource(),
            TextWrapping = TextWrapping.Wrap
        });
        // This warning is added in orange whenever the view marks the token as coming from the
        // server.
        if (_view.TokenFromServer)
        {
            token.Children.Add(new TextBlock
            {
                Text = "Токен взят из общего документа настроек, а его читает любой вошедший сотрудник. Введите токен в настройках рассылки — он останется на этой машине.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = _warning
            });
        }
        RowsPanel.Children.Add(Card("Токен бота", token));
    }

    /// <summary>
    /// The environment variable is checked first, then the server document, and otherwise the
    /// locally stored token is described. With both flags true, the environment text is shown.
    /// </summary>
    private string TokenSource() => _view is not null && _view.TokenFromEnvironment
        ? "Токен задан переменной окружения этой машины."
        : _view is not null && _view.TokenFromServer
            ? "Токен взят из общего документа настроек."
            : "Токен хранится на этой машине под защитой Windows.";

    /// <summary>
    /// Queues a test message for the ADMINS audience. On success the page reloads, so the queue
    /// count includes it; on failure it shows the coordinator's error or a fallback text.
    /// </summary>
    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        var result = await Coordinator()
            .EnqueueAsync(_session, "ADMINS", "Тестовое сообщение из приложения на Windows");
        StateText.Text = result.Success ? "Тестовое сообщение поставлено в очередь" : result.ErrorMessage ?? "Не удалось поставить сообщение";
        if (result.Success)
        {
            await ReloadAsync();
        }
    }

    private static TextBlock Line(string title, string value) => new()
    {
        Text = $"{title}: {value}",
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Shared card frame with a semibold title above the body. It expects a SolidColorBrush under
    /// the BorderBrush application resource key.
    /// </summary>
    private static Border Card(string title, StackPanel body)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold });
        content.Children.Add(body);
        return new Border
        {
            Child = content,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OutboxButton_Click(object sender, RoutedEventArgs e)
    {
        OutboxRequested?.Invoke(this, EventArgs.Empty);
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
    /// Obtained from App on every call rather than kept in a field.
    /// </summary>
    private static TelegramCoordinator Coordinator()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateTelegramCoordinator();
    }

    /// <summary>
    /// App-wide gate, checked together with the role in OnNavigatedTo.
    /// </summary>
    private static AdminGateCoordinator Gate()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
