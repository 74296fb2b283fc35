using FuneralCRM.Application.Ats;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Domain.Ats;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Настройки распознавания звонков и триггеры — под администрированием; журнал срабатываний
/// открывается отдельной страницей.
/// </summary>
public sealed partial class WhisperSettingsPage : Page
{
    private AuthSession? _session;
    private IReadOnlyList<TriggerPhrase> _triggers = [];

    public WhisperSettingsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    public event EventHandler? HistoryRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        UserRole role = _session?.Role ?? UserRole.Unknown;
        // The same rule as the alerts page: an administrator with the gate open.
        if (!WhisperRules.CanOpen(role, ((App)Microsoft.UI.Xaml.Application.Current).AdminGate.IsOpen(role)))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            HistoryButton.IsEnabled = false;
            return;
        }

        // Items are added in enum order, so the combo index equals the enum value cast at 753.
        // This relies on the values running 0, 1, 2 and so on in declaration order.
        foreach (TriggerSeverity severity in Enum.GetValues<TriggerSeverity>())
        {
            SeverityBox.Items.Add(WhisperRules.SeverityLabel(severity));
        }

        // Medium is preselected, and it is also the fallback when nothing is selected.
        SeverityBox.SelectedIndex = (int)TriggerSeverity.Medium;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            return;
        }

        StateText.Text = "Загрузка...";
        WhisperView view = await Coordinator().LoadAsync(_session);
        EnabledSwitch.IsOn = view.Settings.Enabled;
        QualitySwitch.IsOn = view.Settings.QualityEnabled;
        _triggers = view.Triggers;
        RenderTriggers();
        StateText.Text = view.ErrorMessage ?? string.Empty;
    }

    private void RenderTriggers()
    {
        TriggersPanel.Children.Clear();
        // An empty list shows only the placeholder, because the loop below adds nothing.
        if (_triggers.Count == 0)
        {
            TriggersPanel.Children.Add(new TextBlock { Text = "Триггеров нет.", TextWrapping = TextWrapping.Wrap });
        }

        foreach (TriggerPhrase trigger in _triggers)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new TextBlock
            {
                Text = "«" + trigger.Word + "» · " + WhisperRules.SeverityLabel(trigger.Severity),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The id travels in Tag and is read back as a string in DeleteButton_Click.
            var delete = new Button { Content = "Удалить", Tag = trigger.Id };
            delete.Click += DeleteButton_Click;
            row.Children.Add(delete);
            TriggersPanel.Children.Add(row);
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        SaveButton.IsEnabled = false;
        AtsSaveResult result = await Coordinator().SaveAsync(_session, new WhisperSettings(EnabledSwitch.IsOn, QualitySwitch.IsOn));
        SaveButton.IsEnabled = true;
        StateText.Text = result.Success ? "Сохранено" : result.ErrorMessage ?? "Не удалось сохранить.";
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        var severity = SeverityBox.SelectedIndex >= 0 ? (TriggerSeverity)SeverityBox.SelectedIndex : TriggerSeverity.Medium;
        // The currently shown triggers are passed along with the new word.
        AtsSaveResult result = await Coordinator().AddTriggerAsync(_session, WordBox.Text, severity, _triggers);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось добавить триггер.";
            return;
        }

        // The word is cleared only on success, so a rejected word stays editable.
        WordBox.Text = string.Empty;
        await ReloadAsync();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || sender is not Button { Tag: string id }) return;
        AtsSaveResult result = await Coordinator().DeleteTriggerAsync(_session, id);
        if (!result.Success)
        {
            StateText.Text = result.ErrorMessage ?? "Не удалось удалить триггер.";
            return;
        }

        await ReloadAsync();
    }

    private void HistoryButton_Click(object sender, RoutedEventArgs e) => HistoryRequested?.Invoke(this, EventArgs.Empty);

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call creates a new coordinator.
    /// </summary>
    private static WhisperCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateWhisperCoordinator();
}
