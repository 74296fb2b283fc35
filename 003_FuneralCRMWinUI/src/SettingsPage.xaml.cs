/*
 * Builds the settings screen for the current session: the role, admin gate state, PIN flag and
 * print settings go to SettingsSectionPolicy, and each section it returns becomes a card of
 * clickable rows. Render rebuilds the whole panel from scratch and runs after navigation, after a
 * changed PIN check, after the gate is unlocked or locked, and when a click is refused. Row clicks
 * recheck permission, then either run logout, account deletion or dialogs here, or raise
 * ItemRequested or PlaceholderRequested for the host to act on. Services are read from the App
 * instance on each use, and LoggedOut fires only after a confirmed logout or deletion.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using FuneralCRM.Domain.Documents;
using FuneralCRM.Domain.Navigation;
using FuneralCRM.Domain.Security;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;

namespace FuneralCRM.WinUI;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Session passed as the navigation parameter; when absent, Render falls back to the Employee
    /// role and row clicks do nothing.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Last known PIN state; starts false, so the first render shows the no-PIN layout until
    /// RefreshPinAsync learns otherwise.
    /// </summary>
    private bool _pinEnabled;

    public SettingsPage()
    {
        InitializeComponent();
    }

    public event Action<SettingsItem>? ItemRequested;
    public event Action<string>? PlaceholderRequested;
    public event EventHandler? LoggedOut;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as AuthSession;
        // Render once with the cached PIN flag so the page fills at once; the async PIN check
        // below re-renders only if the flag changed.
        Render();
        await RefreshPinAsync();
    }

    private async Task RefreshPinAsync()
    {
        FuneralCRM.Domain.Security.PinState state =
            await ((App)Microsoft.UI.Xaml.Application.Current).AppLock.StateAsync();
        // Skips a rebuild when the stored PIN state matches what is already drawn.
        if (state.IsSet == _pinEnabled) return;
        _pinEnabled = state.IsSet;
        Render();
    }

    private void Render()
    {
        UserRole role = _session?.Role ?? UserRole.Employee;
        bool gateOpen = Gate().IsOpen(role);
        // Only Admin may unlock; for other roles the title stays disabled and is drawn as not
        // clickable.
        bool canUnlockGate = role == UserRole.Admin;

        TitleButton.IsEnabled = canUnlockGate;
        TitleButton.ShowAsClickable(canUnlockGate);
        LockButton.Visibility = gateOpen ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = Subtitle(role, gateOpen);
        VersionText.Text = VersionLine();
        // Render is called repeatedly, so old sections are removed first to avoid duplicates.
        SectionsPanel.Children.Clear();

        var sections = SettingsSectionPolicy.Build(
            role, gateOpen, _pinEnabled, true, DocumentPrinting());
        foreach (SettingsSectionView section in sections)
        {
            SectionsPanel.Children.Add(CreateSection(section));
        }
    }

    private static DocumentPrintSettings DocumentPrinting()
    {
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        return app.CreateDocumentSettingsCoordinator().Current();
    }

    private string Subtitle(UserRole role, bool gateOpen)
    {
        if (!gateOpen) return _session?.Email ?? string.Empty;
        TimeSpan? remaining = Gate().Remaining;
        // Minutes are rounded up and kept at least 1: 90 seconds gives 2 min, 10 seconds gives 1
        // min, and zero or negative time also shows 1 min.
        return remaining is { } timeout
            ? $"Скрытый раздел открыт ещё {Math.Max(1, (int)Math.Ceiling(timeout.TotalMinutes))} мин."
            : "Скрытый раздел открыт";
    }

    private StackPanel CreateSection(SettingsSectionView section)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = section.Title,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            Margin = new Thickness(4, 0, 0, 0)
        });

        var border = new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6)
        };
        var content = new StackPanel { Spacing = 2 };
        foreach (SettingsEntry entry in section.Entries)
        {
            content.Children.Add(CreateRow(entry));
        }
        border.Child = content;
        panel.Children.Add(border);
        return panel;
    }

    private Button CreateRow(SettingsEntry entry)
    {
        var title = new StackPanel { Spacing = 2 };
        title.Children.Add(new TextBlock
        {
            Text = entry.Title,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = entry.Destructive ? Brush("ErrorBrush") : Brush("PrimaryBrush")
        });
        // Rows whose screen is not implemented get a suffix saying the screen has not been moved
        // yet.
        title.Children.Add(new TextBlock
        {
            Text = entry.Implemented
                ? entry.Subtitle
                : entry.Subtitle + " · экран ещё не перенесён",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"],
            TextWrapping = TextWrapping.Wrap
        });

        var button = new Button
        {
            Content = title,
            Tag = entry,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 10, 12, 10),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
        button.Click += RowButton_Click;
        // The button content is a panel, so the title is set explicitly as the accessible name.
        AutomationProperties.SetName(button, entry.Title);
        return button;
    }

    private async void RowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SettingsEntry entry || _session is null) return;

        UserRole role = _session.Role;
        // Permission is checked again at click time because the gate may have closed since the
        // rows were drawn; a refused click re-renders so the list matches current rights.
        bool gateOpen = Gate().IsOpen(role);
        bool allowed = SettingsSectionPolicy.CanOpen(entry.Item, role, gateOpen, true);
        if (!allowed)
        {
            Render();
            return;
        }
        // Logout, deletion and the two dialog items are handled here before the Implemented check,
        // so they run whatever that flag says.
        if (entry.Item == SettingsItem.Logout)
        {
            await LogoutAsync();
            return;
        }
        if (entry.Item == SettingsItem.DeleteAccount)
        {
            await DeleteAccountAsync();
            return;
        }
        if (entry.Item == SettingsItem.DeleteAccountInfo)
        {
            // The info dialog receives DeleteAccountAsync as a callback, so deletion started from
            // there takes the same confirm-and-logout path.
            await LegalDialogs.ShowLegalInfoAsync(
                XamlRoot, DeleteAccountAsync);
            return;
        }
        if (entry.Item == SettingsItem.PushPreferences)
        {
            await LegalDialogs.ShowPushPreferencesAsync(
                XamlRoot,
                ((App)Microsoft.UI.Xaml.Application.Current).CoreClient);
            return;
        }
        // Unimplemented items are reported by title rather than by item, and only to
        // PlaceholderRequested.
        if (!entry.Implemented)
        {
            PlaceholderRequested?.Invoke(entry.Title);
            return;
        }
        ItemRequested?.Invoke(entry.Item);
    }

    private async void TitleButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is already disabled for non-admins; this guard also stops the dialog when no
        // session is loaded.
        if (_session is null || _session.Role != UserRole.Admin) return;

        var password = new PasswordBox
        {
            Header = "Пароль раздела",
            PasswordRevealMode = PasswordRevealMode.Peek
        };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Скрытый раздел",
            Content = password,
            PrimaryButtonText = "Открыть",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancelling leaves the gate and page unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        AdminGateUnlockResult result = await Gate()
            .UnlockAsync(_session, password.Password);
        if (!result.Opened)
        {
            // A failed unlock only replaces the subtitle; the next Render restores the normal
            // text.
            SubtitleText.Text = result.Message ?? "Не удалось открыть раздел.";
            return;
        }
        Render();
    }

    private void LockButton_Click(object sender, RoutedEventArgs e)
    {
        Gate().Lock("closed by user");
        Render();
    }

    private async Task LogoutAsync()
    {
        if (_session is null) return;
        // When Warning returns null the dialog shows only the plain question, otherwise the
        // warning is placed above it.
        string? account = LogoutPreviewFormat.Warning(
            await Logout().PrepareAsync(_session));
        string message = account is null
            ? "Выйти из аккаунта на этом компьютере?"
            : $"{account}\n\nВыйти из аккаунта на этом компьютере?";
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Выход",
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Выйти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await Logout().LogoutAsync(_session);
        // Raised only after the logout call finishes, so the host reacts to a session that is
        // already gone.
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    private async Task DeleteAccountAsync()
    {
        if (_session is null) return;
        bool confirmed = await LegalDialogs.DeleteAccountAsync(
            XamlRoot,
            ((App)Microsoft.UI.Xaml.Application.Current).CoreClient);
        if (!confirmed) return;
        // After the deletion dialog confirms, the local session is logged out as well.
        await Logout().LogoutAsync(_session);
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    private static string VersionLine()
    {
        Assembly assembly = typeof(SettingsPage).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        string? file = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        string? build = file?.Split('.') is { Length: 4 } parts ? parts[3] : null;
        string? shortVersion = informational?.Split('+')[0];
        if (string.IsNullOrWhiteSpace(shortVersion)) shortVersion = file;
        if (string.IsNullOrWhiteSpace(shortVersion)) return string.Empty;
        return string.IsNullOrWhiteSpace(build) ? "Версия " + shortVersion : $"Версия {shortVersion} ({build})";
    }

    /// <summary>
    /// Both accessors cast the running Application to App on every call instead of caching a
    /// reference.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    private static LogoutCoordinator Logout() => ((App)Microsoft.UI.Xaml.Application.Current).Logout;

    /// <summary>
    /// The cast requires the resource under this key to be a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Brush(string key)
    {
        return (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
    }
}
