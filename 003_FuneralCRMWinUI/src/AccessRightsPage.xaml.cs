/*
 * Lets an administrator view and change which staff members may see client phone numbers and order
 * finances. On navigation the page keeps the AuthSession passed as the parameter and checks that
 * the role is Admin and the App's admin gate is open. It then loads an AccessRightsView through a
 * coordinator created by the App and builds two sections of toggle switches. Each toggle stores
 * its staff uid and section in its Tag. When a toggle changes, the page checks the gate again,
 * sends the change to the coordinator, and either reverts the switch or reloads if the outcome is
 * unknown. One CancellationTokenSource is shared by the loads, replaced on every reload and
 * cancelled when the user leaves the page.
 */
using System.Threading;
using FuneralCRM.Application.Security;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using UiApplication = Microsoft.UI.Xaml.Application;
namespace FuneralCRM.WinUI;
public sealed partial class AccessRightsPage : Page
{
    /// <summary>
    /// Stays null when the navigation parameter is not an AuthSession; reloads and toggles then do
    /// nothing.
    /// </summary>
    private Application.Authentication.AuthSession? _session;
    /// <summary>
    /// Belongs to the most recent load only; an earlier load is cancelled and its source disposed
    /// before a new one starts.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    public AccessRightsPage() { InitializeComponent(); }
    public event EventHandler? BackRequested;
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e); _session = e.Parameter as Application.Authentication.AuthSession;
        var role = _session?.Role ?? UserRole.Unknown;
        // A missing session falls back to UserRole.Unknown, so it is denied. Because of
        // short-circuiting, the gate is only queried for Admin.
        if (role != UserRole.Admin || !Gate().IsOpen(role))
        {
            AccessDeniedPanel.Visibility = Visibility.Visible; ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false; StateText.Text = string.Empty;
            UiDiagnostics.Write($"AccessRightsPage denied: role={role}"); return;
        }
        await ReloadAsync();
    }
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling lets an in-flight load skip Render. Clearing the field also keeps the refresh
        // button disabled when that load's finally block runs.
        _loadCancellation?.Cancel(); _loadCancellation?.Dispose(); _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }
    private async Task ReloadAsync()
    {
        if (_session is null) return;
        if (_session.Role != UserRole.Admin || !Gate().IsOpen(_session.Role))
        {
            // Stops any running load so its result cannot be drawn over the access-denied panel.
            _loadCancellation?.Cancel();
            AccessDeniedPanel.Visibility = Visibility.Visible; ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false; return;
        }
        // A second refresh before the first finishes cancels the first, so only the newest result
        // is rendered.
        _loadCancellation?.Cancel(); _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource(); var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false; StateText.Text = "Загрузка...";
        try
        {
            var view = await ((App)UiApplication.Current).CreateAccessRightsCoordinator().LoadAsync(_session, token);
            // Checked after the await because the coordinator may return normally even though
            // cancellation was requested.
            if (token.IsCancellationRequested) return; Render(view);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Reads the field rather than the local token. After leaving the page or after a
            // denied reload it is null or cancelled, so the button stays disabled.
            var current = _loadCancellation;
            if (current is not null && !current.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }
    private void Render(AccessRightsView view)
    {
        // An error message replaces the note about whether the list came from the cache or from
        // the server.
        StateText.Text = view.ErrorMessage
            ?? (view.FromCache ? "Показан сохранённый список сотрудников." : "Список сотрудников с сервера.");
        var warnings = new List<string>();
        if (view.GrantsUnknown) warnings.Add("Выданные права прочитать не удалось. Тумблеры показывают неизвестное состояние и заблокированы.");
        if (view.OrphanGrants.Count > 0)
            warnings.Add($"Права выданы сотрудникам, которых больше нет в списке ({view.OrphanGrants.Count}). "
                         + "Их стоит отозвать: доступ живёт, а человек не виден.");
        WarningBar.Message = string.Join(" ", warnings);
        // Both warnings share one bar, joined by a space; the bar closes when neither applies.
        WarningBar.IsOpen = warnings.Count > 0;
        // Every render rebuilds both sections, so the previous toggles and their handlers are
        // thrown away.
        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(CreateSection("Телефоны клиентов", "Сотрудник видит номера заказчиков. Администратор и менеджер видят их всегда.",
            view.PhoneCandidates, view.PhoneGranted, view.GrantsUnknown, phone: true));
        ContentPanel.Children.Add(CreateSection("Финансы заказов", "Рабочий видит суммы и оплаты по заказам.",
            view.FinanceCandidates, view.FinanceGranted, view.GrantsUnknown, phone: false));
    }
    private StackPanel CreateSection(string title, string subtitle, IReadOnlyList<StaffMember> candidates,
        IReadOnlySet<string> granted, bool unknown, bool phone)
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold });
        section.Children.Add(new TextBlock
        {
            Text = subtitle, Style = (Style)UiApplication.Current.Resources["BodyMutedTextStyle"], TextWrapping = TextWrapping.Wrap
        });
        var frame = new Border
        {
            Background = new SolidColorBrush(Colors.White), BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8, 16, 8)
        };
        var rows = new StackPanel { Spacing = 4 };
        if (candidates.Count == 0)
            rows.Children.Add(new TextBlock
            {
                Text = "Подходящих сотрудников нет.", Style = (Style)UiApplication.Current.Resources["BodyMutedTextStyle"],
                Margin = new Thickness(0, 8, 0, 8)
            });
        // Whether a member is granted is looked up by Uid. With no candidates, only the
        // placeholder text is shown.
        foreach (var member in candidates) rows.Children.Add(CreateRow(member, granted.Contains(member.Uid), unknown, phone));
        frame.Child = rows;
        section.Children.Add(frame);
        return section;
    }
    private ToggleSwitch CreateRow(StaffMember member, bool granted, bool unknown, bool phone)
    {
        // The fallback name is also used as the toggle's automation name.
        var name = string.IsNullOrWhiteSpace(member.DisplayName) ? "Без имени" : member.DisplayName;
        var toggle = new ToggleSwitch { Header = $"{name} · {StaffDirectory.RoleTitle(member.Role)}", IsOn = granted };
        toggle.IsEnabled = !unknown; // состояние выдачи неизвестно -> предлагать переключение нечестно
        // The handler reads the target and section from the Tag instead of from a closure.
        toggle.Tag = new GrantTarget(member.Uid, phone);
        toggle.OnContent = "Разрешено"; toggle.OffContent = "Запрещено";
        toggle.Toggled += Toggle_Toggled; AutomationProperties.SetName(toggle, name);
        return toggle;
    }
    private async void Toggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleSwitch toggle || toggle.Tag is not GrantTarget target || _session is null) return;
        // The role and gate are checked again on every toggle, because the gate can close after
        // the page has loaded. A closed gate triggers a reload, which hides the content and returns
        // early when the role is not Admin or the gate is closed.
        if (_session.Role != UserRole.Admin || !Gate().IsOpen(_session.Role))
        { StateText.Text = "Скрытый раздел закрыт. Откройте его заново."; await ReloadAsync(); return; }
        // Disabled while the request runs so the same switch cannot send a second change before
        // the first finishes.
        toggle.IsEnabled = false;
        try
        {
            var coordinator = ((App)UiApplication.Current).CreateAccessRightsCoordinator();
            // When Toggled fires, IsOn already holds the new value, so it is sent as the desired
            // state.
            var result = target.Phone
                ? await coordinator.SetPhoneAsync(_session, target.Uid, toggle.IsOn)
                : await coordinator.SetFinanceAsync(_session, target.Uid, toggle.IsOn);
            if (result.Success) StateText.Text = toggle.IsOn ? "Право выдано." : "Право отозвано.";
            else
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось изменить право.";
                // When the server's state is unknown, the whole list is reloaded instead of
                // guessing which way to revert the switch.
                if (result.StateUnknown) { await ReloadAsync(); return; }
                // The handler is detached while the switch is flipped back, so the revert does not
                // send a second request.
                toggle.Toggled -= Toggle_Toggled; toggle.IsOn = !toggle.IsOn; toggle.Toggled += Toggle_Toggled;
            }
        }
        finally { toggle.IsEnabled = true; }
    }
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// The gate is shared through App, so a gate closed elsewhere is seen here on the next check.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)UiApplication.Current).AdminGate;
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)UiApplication.Current.Resources[key];
    private sealed record GrantTarget(string Uid, bool Phone);
}
