/*
 * Lists the Telegram messages still waiting in the outbox, behind the same role and admin-gate
 * check as the hub page. After navigation, ReloadAsync fetches pending items through a
 * coordinator, and Render turns each item into a card with its audience, text, status and last
 * error. The retry button kicks the App's outbox dispatcher and then reloads. _loadCancellation
 * ties each load to the page, so results from a superseded load, or from one still running after
 * leaving, are dropped.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Telegram;
using FuneralCRM.Domain.Outbox;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Telegram;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class TelegramOutboxPage : Page
{
    /// <summary>
    /// Null when the navigation parameter is not an AuthSession. ReloadAsync then only shows a
    /// message, and retry does nothing.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Token source of the current load. Each reload cancels and replaces it, and leaving the page
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public TelegramOutboxPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;

        // A null session is checked with the Worker role.
        var role = _session?.Role ?? UserRole.Worker;
        // Denied access hides the content and never loads, so no cards are drawn.
        if (!TelegramRules.CanEdit(role) || !Gate().IsOpen(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling lets a pending load return early. Nulling the field keeps its finally block
        // from re-enabling Refresh.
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

        // Cancels an older load before starting this one, so only the newest result reaches the
        // list.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var messages = await Coordinator().PendingAsync(_session, token);
            // Results that arrive after a cancel are dropped, so they cannot overwrite newer
            // state.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // For example, three pending items give В очереди: 3 before the cards are drawn.
            StateText.Text = $"В очереди: {messages.Count}";
            Render(messages);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Refresh is re-enabled unless the page was left or the current source was cancelled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render(IReadOnlyList<TelegramQueueItem> messages)
    {
        // Clearing first means an empty queue shows only the placeholder, and a full queue never
        // repeats earlier cards.
        RowsPanel.Children.Clear();
        if (messages.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Очередь пуста",
                FontSize = 18,
                Margin = new Thickness(8, 24, 8, 24)
            });
            return;
        }

        foreach (var item in messages)
        {
            RowsPanel.Children.Add(Card(item));
        }
    }

    private static Border Card(TelegramQueueItem item)
    {
        var operation = item.Operation;
        var stack = new StackPanel { Spacing = 4 };
        // The header is the audience title, with · файл appended for document items.
        stack.Children.Add(new TextBlock
        {
            Text = item.IsDocument ? $"{TelegramAudience.Title(item.Audience)} · файл" : TelegramAudience.Title(item.Audience),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]
        });
        stack.Children.Add(new TextBlock
        {
            Text = item.Text,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = Status(operation),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
        });
        // The last error is shown only when it has visible text. A blank or whitespace error adds
        // no row.
        if (!string.IsNullOrWhiteSpace(operation.LastError))
        {
            stack.Children.Add(new TextBlock
            {
                Text = operation.LastError,
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"]
            });
        }

        return new Border
        {
            Child = stack,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// Sent and Failed map directly, and every other status counts as waiting. The attempt count
    /// appears only when it is positive: 0 attempts gives Ожидает отправки, and 2 gives Ожидает
    /// отправки, попыток: 2.
    /// </summary>
    private static string Status(OutboxOperation operation) => operation.Status switch
    {
        OutboxStatus.Sent => "Отправлено",
        OutboxStatus.Failed => $"Не отправлено, попыток: {operation.Attempts}",
        _ => operation.Attempts > 0 ? $"Ожидает отправки, попыток: {operation.Attempts}" : "Ожидает отправки"
    };

    /// <summary>
    /// Requires a session even though the dispatcher call does not use it. The reload that follows
    /// replaces Отправка запущена with Загрузка... and then the queue count.
    /// </summary>
    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        ((App)Microsoft.UI.Xaml.Application.Current).OutboxDispatcher.Kick();
        StateText.Text = "Отправка запущена";
        await ReloadAsync();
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
    /// The same App-wide gate the hub page uses, checked in OnNavigatedTo.
    /// </summary>
    private static AdminGateCoordinator Gate()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
