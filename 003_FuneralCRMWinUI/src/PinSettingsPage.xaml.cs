/*
 * Shows the app's PIN settings and lets the user set, change or remove the PIN. Every state read
 * and change goes through the lock object held by the running App. Opening the page, pressing
 * refresh, or finishing a set or remove dialog reloads the PIN state. Each reload rebuilds the
 * card and buttons from that state.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>Установка, смена и удаление PIN приложения.</summary>
public sealed partial class PinSettingsPage : Page
{
    private AuthSession? _session;
    /// <summary>
    /// Placeholder state for the not-set case. The first reload in OnNavigatedTo replaces it before
    /// the user can act on it.
    /// </summary>
    private PinState _state = new(false, false, 5);

    public PinSettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>Единственное событие, которым панель сообщает про «назад».</summary>
    public event EventHandler? BackRequested;

    /// <summary>Сюда приходят, держа сессию как параметр.</summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // If the navigation parameter is not an AuthSession, the field stays null instead of
        // throwing.
        _session = e.Parameter as AuthSession;
        await ReloadAsync();
    }

    /// <summary>Читает состояние PIN у блокировки и перерисовывает карточку.</summary>
    private async Task ReloadAsync()
    {
        // Disabling refresh stops a second reload from overlapping this one. The finally block
        // turns it back on even if StateAsync throws.
        RefreshButton.IsEnabled = false;
        try
        {
            _state = await Lock().StateAsync();
            Render();
            // ReloadAsync always writes this status, so callers that want their own message must
            // set it after awaiting ReloadAsync.
            StateText.Text = _state.IsSet ? "PIN задан" : "PIN не задан";
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>Собирает карточку под текущее состояние PIN.</summary>
    private void Render()
    {
        // Render runs on every reload. Without clearing, cards and buttons would pile up, with
        // duplicate click handlers.
        RowsPanel.Children.Clear();
        ToolsPanel.Children.Clear();

        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(new TextBlock
        {
            Text = _state.IsSet
                ? "Приложение запирается при запуске и через 15 минут без действий."
                : "Без PIN приложение остаётся открытым для любого, кто подойдёт к компьютеру.",
            TextWrapping = TextWrapping.Wrap,
        });
        // The attempt counter appears only after a failed entry has lowered it below 5; for
        // example, 3 shows "3 attempts left".
        if (_state.IsSet && _state.Attempts < 5)
        {
            card.Children.Add(new TextBlock
            {
                Text = $"Осталось попыток до выхода из аккаунта: {_state.Attempts}",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            });
        }
        RowsPanel.Children.Add(Card(card));

        // Buttons are created fresh each time, so their label and visibility always match the
        // current state.
        var setButton = new Button { Content = _state.IsSet ? "Сменить PIN" : "Установить PIN" };
        setButton.Click += SetButton_Click;
        ToolsPanel.Children.Add(setButton);

        if (_state.IsSet)
        {
            var removeButton = new Button { Content = "Удалить PIN" };
            removeButton.Click += RemoveButton_Click;
            ToolsPanel.Children.Add(removeButton);
        }
    }

    /// <summary>Задаёт или меняет PIN: спрашивает новый дважды.</summary>
    private async void SetButton_Click(object sender, RoutedEventArgs e)
    {
        var first = new PasswordBox
        {
            Header = "PIN",
            PasswordRevealMode = PasswordRevealMode.Peek,
        };
        // Only the first box has Peek reveal mode set.
        var second = new PasswordBox { Header = "Повторите PIN" };
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(first);
        stack.Children.Add(second);

        // A WinUI ContentDialog needs a XamlRoot to know where to show, so it takes the page's.
        var dialog = new ContentDialog
        {
            Title = _state.IsSet ? "Новый PIN" : "Установить PIN",
            Content = stack,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
        };
        // Cancelling or closing the dialog leaves the PIN unchanged and skips the reload.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The page does not compare the two entries or check the format; it passes both to the
        // lock and shows whatever error it returns.
        var result = await Lock().SetAsync(first.Password, second.Password);
        await ReloadAsync();
        // Set after the reload so the reload's generic status does not overwrite the outcome.
        StateText.Text = result.Success ? "PIN сохранён" : (result.ErrorMessage ?? "Не вышло");
    }

    /// <summary>Удаляет PIN только после его подтверждения.</summary>
    private async void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        var box = new PasswordBox { Header = "Текущий PIN" };
        var dialog = new ContentDialog
        {
            Title = "Удалить PIN?",
            Content = box,
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The lock checks the entered PIN; the page only reports the result.
        var result = await Lock().RemoveAsync(box.Password);
        await ReloadAsync();
        StateText.Text = result.Success ? "PIN удалён" : (result.ErrorMessage ?? "Не вышло");
    }

    /// <summary>Карточка настроек с общей рамкой.</summary>
    private static Border Card(StackPanel content) => new()
    {
        Child = content,
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
        BorderBrush = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["BorderBrush"],
        BorderThickness = new Thickness(1),
    };

    /// <summary>Перечитывает состояние PIN.</summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>Возврат назад.</summary>
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Сама блокировка живёт в <see cref="App"/>.</summary>
    private static AppLockCoordinator Lock() => ((App)Microsoft.UI.Xaml.Application.Current).AppLock;
}
