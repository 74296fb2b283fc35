/*
 * Lists trigger alerts for a signed-in session and lets the user narrow them by severity.
 * Navigation checks access through WhisperRules.CanOpen, passing in the admin gate state. It then
 * builds the severity combo box, wires its selection to a reload and performs the first load. Each
 * reload fetches the alerts for the current _severity filter from the whisper coordinator and
 * rebuilds RowsPanel with one card per alert. Cards with a phone number raise CallsRequested so
 * the host can open the calls for that number, and BackRequested leaves the page.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Журнал срабатываний триггеров — под администрированием.
/// </summary>
public sealed partial class TriggerAlertsPage : Page
{
    private AuthSession? _session;
    /// <summary>
    /// Current filter, where null means all severities; only the combo box handler sets it and
    /// ReloadAsync reads it.
    /// </summary>
    private TriggerSeverity? _severity;
    private readonly ComboBox _severityBox = new()
    {
        Header = "Важность",
        Width = 180,
    };

    /// <summary>
    /// Создаёт страницу.
    /// </summary>
    public TriggerAlertsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Событие возврата.
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Просмотр звонков по выбранному номеру.
    /// </summary>
    public event Action<string?>? CallsRequested;

    /// <inheritdoc />
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        UserRole role = _session?.Role ?? UserRole.Unknown;
        // The gate state is passed into WhisperRules.CanOpen, which makes the decision; on denial
        // nothing is loaded and no combo box is built.
        if (!WhisperRules.CanOpen(role, Gate().IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }

        // Index 0 is the "all" entry, so each enum value's entry sits one position after its place
        // in Enum.GetValues.
        _severityBox.Items.Add("Все");
        foreach (TriggerSeverity severity in Enum.GetValues<TriggerSeverity>())
        {
            _severityBox.Items.Add(WhisperRules.SeverityLabel(severity));
        }

        // The first item is selected before the handler is attached, so this selection does not
        // trigger a reload; the explicit call below does the first load.
        _severityBox.SelectedIndex = 0;
        _severityBox.SelectionChanged += async (_, _) =>
        {
            // The index is mapped back by a cast, which matches the labels only while the enum
            // values run 0, 1, 2 and so on in order. For example, index 2 gives
            // (TriggerSeverity)1, the second listed value, and index 0 gives null.
            _severity = _severityBox.SelectedIndex > 0
                ? (TriggerSeverity)(_severityBox.SelectedIndex - 1)
                : null;
            await ReloadAsync();
        };
        ToolsPanel.Children.Add(_severityBox);
        await ReloadAsync();
    }

    /// <summary>
    /// Load errors are caught and shown in the state text; the finally block re-enables Refresh.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            IReadOnlyList<TriggerAlert> alerts = await Coordinator().AlertsAsync(_session, _severity);
            // Rows are cleared only after the fetch returns, so a failed load leaves the previous
            // list on screen under the error text.
            RowsPanel.Children.Clear();
            // An empty result shows the placeholder card, and the foreach below then adds nothing.
            if (alerts.Count == 0)
            {
                RowsPanel.Children.Add(new TextBlock
                {
                    Text = "Срабатываний нет. Они появляются, когда включено распознавание и "
                         + "заведены триггеры.",
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 16, 8, 16),
                });
            }

            foreach (TriggerAlert alert in alerts)
            {
                RowsPanel.Children.Add(Row(alert));
            }

            StateText.Text = alerts.Count == 0 ? "Срабатываний нет" : $"Срабатываний: {alerts.Count}";
        }
        catch (Exception ex)
        {
            StateText.Text = "Ошибка загрузки: " + ex.Message;
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one card. The heading shows the trigger word in guillemets, or a generic title when
    /// the word is blank, using ErrorBrush for High severity and PrimaryBrush otherwise. A muted
    /// details line follows, then the optional summary and excerpt, and a calls button when a phone
    /// is set.
    /// </summary>
    private Border Row(TriggerAlert alert)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(alert.TriggerWord)
                ? "Срабатывание" : "«" + alert.TriggerWord + "»",
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)(alert.Severity == TriggerSeverity.High
                ? Microsoft.UI.Xaml.Application.Current.Resources["ErrorBrush"]
                : Microsoft.UI.Xaml.Application.Current.Resources["PrimaryBrush"]),
            TextWrapping = TextWrapping.Wrap,
        });
        // Severity and time are always present, while name, phone and score are added only when
        // set. For example, an alert with a blank name and a score of 4 reads "label · time ·
        // phone · оценка 4/5".
        var details = new List<string> { WhisperRules.SeverityLabel(alert.Severity) };
        // CreatedAt is converted by BusinessTime.ToBusiness before it is formatted as day, month,
        // year, hours and minutes.
        details.Add(Domain.Time.BusinessTime.ToBusiness(alert.CreatedAt).ToString("dd.MM.yyyy HH:mm"));
        if (!string.IsNullOrWhiteSpace(alert.ClientName))
        {
            details.Add(alert.ClientName);
        }

        if (!string.IsNullOrWhiteSpace(alert.Phone))
        {
            details.Add(alert.Phone);
        }

        // QualityScore is nullable; this pattern skips null and unwraps the value for the text.
        if (alert.QualityScore is int score)
        {
            details.Add($"оценка {score}/5");
        }

        panel.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", details),
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(alert.QualitySummary))
        {
            panel.Children.Add(new TextBlock
            {
                Text = alert.QualitySummary,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (!string.IsNullOrWhiteSpace(alert.Excerpt))
        {
            // Only the excerpt is selectable, so its text can be copied from the card.
            panel.Children.Add(new TextBlock
            {
                Text = alert.Excerpt,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }

        if (!string.IsNullOrWhiteSpace(alert.Phone))
        {
            // The click handler passes the captured alert.Phone to CallsRequested rather than
            // reading Tag; the button exists only when that phone is non-blank.
            var calls = new Button { Content = "Звонки этого номера", Tag = alert.Phone };
            calls.Click += (_, _) => CallsRequested?.Invoke(alert.Phone);
            panel.Children.Add(calls);
        }

        return new Border
        {
            Child = panel,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
            BorderThickness = new Thickness(1),
        };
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
    /// A coordinator is requested from App on every reload; the page does not keep one.
    /// </summary>
    private static Application.Ats.WhisperCoordinator Coordinator()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).CreateWhisperCoordinator();
    }

    private static Application.Security.AdminGateCoordinator Gate()
    {
        return ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    }
}
