/*
 * Shows the penalty screen of the salary section. After an access check, it loads a salary
 * snapshot and a staff list through the app's salary coordinator, then builds cards in code for
 * penalty reasons and the latest charged penalties. Navigation passes the session in as the page
 * parameter: OnNavigatedTo checks the role, adds two tool buttons and starts the first load, and
 * OnNavigatedFrom cancels any load in flight. ReloadAsync fills the snapshot and staff fields, and
 * Render and the dialogs read them. The penalty and reason dialogs send their input to the
 * coordinator and reload the page on success, with money kept as whole kopecks.
 */
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FuneralCRM.WinUI;

public sealed partial class PenaltiesPage : Page
{
    /// <summary>
    /// Set from the navigation parameter and null when the page was opened without an AuthSession,
    /// which each action checks before calling the coordinator.
    /// </summary>
    private FuneralCRM.Application.Authentication.AuthSession? _session;
    /// <summary>
    /// Stays null until the first successful load, so Render and the dialogs fall back to empty
    /// lists.
    /// </summary>
    private SalarySnapshot? _snapshot;
    private IReadOnlyList<StaffMember> _staff = Array.Empty<StaffMember>();
    /// <summary>
    /// Owned by the newest ReloadAsync call, replaced on each load and cleared when the page is
    /// left.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public PenaltiesPage() => InitializeComponent();

    /// <summary>
    /// Raised by the back button, and the host decides where to navigate.
    /// </summary>
    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _session = e.Parameter as FuneralCRM.Application.Authentication.AuthSession;
        var role = _session?.Role ?? UserRole.Unknown;
        // A missing session is judged as the Unknown role, so the access check still runs and never
        // works from a null role.
        if (!SalaryRules.CanOpen(role, Gate().IsOpen(role)))
        {
            // A denied user sees only the access panel, and returning here means no tool buttons
            // are added and no data is loaded.
            AccessDeniedPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = false;
            StateText.Text = string.Empty;
            return;
        }
        // The tool buttons are built in code only after access is granted, so a denied user never
        // gets them.
        var penalty = new Button { Content = "Начислить штраф" };
        penalty.Click += PenaltyButton_Click;
        ToolsPanel.Children.Add(penalty);
        var reason = new Button { Content = "Добавить причину" };
        reason.Click += ReasonButton_Click;
        ToolsPanel.Children.Add(reason);
        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Cancelling makes a pending ReloadAsync stop before it writes to the page, and the null
        // field makes its finally block leave the refresh button disabled.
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
        // Последний запрос всегда победивший: повторный клик Обновить отменяет еще
        // не завершившуюся загрузку, а не записывает старые реквизиты поверх более новых.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session, token);
            // A load that was superseded or abandoned exits here without touching the snapshot or
            // the status text.
            if (token.IsCancellationRequested)
            {
                return;
            }
            _snapshot = view.Snapshot;
            // The staff list is fetched only after the snapshot is stored, and it uses the same
            // token.
            _staff = await Coordinator().StaffAsync(_session, token);
            // An error message from the view takes priority, and otherwise the status shows how
            // many reasons were loaded.
            StateText.Text = view.ErrorMessage ?? $"Причин: {view.Snapshot.PenaltyReasons.Count}";
            Render();
        }
        catch (OperationCanceledException)
        {
            // Страница ушла с экрана или запущен более новый запрос.
        }
        finally
        {
            // The button is re-enabled only while the field holds an uncancelled source, so after
            // leaving the page (field null) it stays disabled.
            if (_loadCancellation is not null && !_loadCancellation.IsCancellationRequested)
            {
                RefreshButton.IsEnabled = true;
            }
        }
    }

    private void Render()
    {
        // The panel is rebuilt from scratch each time, with the reasons section first and then the
        // penalties.
        RowsPanel.Children.Clear();
        var reasons = _snapshot?.PenaltyReasons ?? Array.Empty<PenaltyReason>();
        RowsPanel.Children.Add(Header("Типовые причины"));
        if (reasons.Count == 0)
        {
            RowsPanel.Children.Add(Muted("Причин пока нет"));
        }
        else
        {
            foreach (var reason in reasons)
            {
                RowsPanel.Children.Add(ReasonCard(reason));
            }
        }

        // Only records of type PENALTY are listed, newest first and capped at 50, so 80 penalties
        // show the 50 latest dates.
        var penalties = (_snapshot?.Records ?? Array.Empty<SalaryRecord>()).Where(record => record.Type == "PENALTY")
            .OrderByDescending(record => record.Date).Take(50).ToArray();
        RowsPanel.Children.Add(Header("Начисленные штрафы"));
        if (penalties.Length == 0)
        {
            RowsPanel.Children.Add(Muted("Штрафов нет"));
            return;
        }
        foreach (var record in penalties)
        {
            RowsPanel.Children.Add(PenaltyCard(record));
        }
    }

    /// <summary>
    /// Optional lines appear only for a non-blank description, a disabled reason or one waiting for
    /// upload, and the edit button carries the reason Id in Tag for EditReasonButton_Click.
    /// </summary>
    private Border ReasonCard(PenaltyReason reason)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = reason.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("PrimaryBrush")
        });
        panel.Children.Add(new TextBlock { Text = "По умолчанию: " + SalaryRules.Money(reason.DefaultAmount) });
        if (!string.IsNullOrWhiteSpace(reason.Description))
        {
            panel.Children.Add(new TextBlock { Text = reason.Description, TextWrapping = TextWrapping.Wrap });
        }
        if (!reason.IsActive)
        {
            panel.Children.Add(Muted("Отключена"));
        }
        if (reason.PendingUpload)
        {
            panel.Children.Add(Muted("Ожидает отправки"));
        }
        var edit = new Button { Content = "Изменить", Tag = reason.Id, Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0) };
        edit.Click += EditReasonButton_Click;
        panel.Children.Add(edit);
        return Card(panel);
    }

    /// <summary>
    /// One card per penalty: staff name with amount, description, date, and an upload note while
    /// the record is pending.
    /// </summary>
    private Border PenaltyCard(SalaryRecord record)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{record.StaffName}: {SalaryRules.Money(record.Amount)}",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock { Text = record.Description, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Muted(SalaryRules.DateTitle(record.Date)));
        if (record.PendingUpload)
        {
            panel.Children.Add(Muted("Ожидает отправки"));
        }
        return Card(panel);
    }

    private async void PenaltyButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }
        // Only active staff are offered, sorted by display name, and the combo indexes follow this
        // array's order.
        var active = _staff.Where(member => member.IsActive).OrderBy(member => member.DisplayName).ToArray();
        if (active.Length == 0)
        {
            StateText.Text = "Список сотрудников пуст: штраф начислить некому.";
            return;
        }
        var staffBox = new ComboBox { Header = "Сотрудник", MinWidth = 260 };
        foreach (var member in active)
        {
            staffBox.Items.Add(member.DisplayName);
        }
        staffBox.SelectedIndex = 0;

        // Active reasons fill the combo in array order and Другое is appended last, so index
        // reasons.Length stands for a free-form reason.
        var reasons = (_snapshot?.PenaltyReasons ?? Array.Empty<PenaltyReason>()).Where(reason => reason.IsActive).ToArray();
        var reasonBox = new ComboBox { Header = "Причина", MinWidth = 260 };
        foreach (var reason in reasons)
        {
            reasonBox.Items.Add(reason.Name);
        }
        reasonBox.Items.Add("Другое");
        reasonBox.SelectedIndex = 0;

        var description = new TextBox { Header = "Описание" };
        // Prefilled with the first active reason's default, or 0 when there is none, and not
        // changed when another reason is picked.
        var amount = new TextBox { Header = "Сумма, руб.", Text = reasons.Length > 0 ? Amount(reasons[0].DefaultAmount) : "0" };
        var panel = new StackPanel { Spacing = 10 };
        foreach (FrameworkElement element in new FrameworkElement[] { staffBox, reasonBox, amount, description })
        {
            panel.Children.Add(element);
        }
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Штраф", Content = new ScrollViewer { Content = panel, MaxHeight = 460 }, PrimaryButtonText = "Начислить", CloseButtonText = "Отмена" };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A SelectedIndex of -1 is clamped to the first staff member.
        var selected = active[Math.Max(0, staffBox.SelectedIndex)];
        // With two active reasons, index 0 or 1 gives that reason's name and index 2 gives Другое.
        var reasonName = reasonBox.SelectedIndex >= 0 && reasonBox.SelectedIndex < reasons.Length
            ? reasons[reasonBox.SelectedIndex].Name
            : "Другое";
        // A non-blank description is added after the reason name with a colon, and a blank one
        // leaves the name alone.
        var text = string.IsNullOrWhiteSpace(description.Text) ? reasonName : $"{reasonName}: {description.Text.Trim()}";
        // Amount text that does not parse reaches the coordinator as 0 kopecks.
        var adding = await Coordinator().AddPenaltyAsync(_session, selected.Uid, selected.DisplayName, ParseAmount(amount.Text), text);
        StateText.Text = adding.Success ? "Штраф поставлен в очередь отправки" : adding.ErrorMessage ?? "Не вышло";
        // Success means the penalty was queued for upload, and the reload makes the new record
        // appear in the list.
        if (adding.Success)
        {
            await ReloadAsync();
        }
    }

    private async void ReasonButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await EditReasonAsync(null);
    }

    private async void EditReasonButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Tag holds the reason Id set by ReasonCard, and if that Id is no longer in the snapshot,
        // null is passed and the dialog opens as for a new reason.
        if (sender is Button { Tag: long id })
        {
            await EditReasonAsync(_snapshot?.PenaltyReasons.FirstOrDefault(reason => reason.Id == id));
        }
    }

    /// <summary>
    /// Shared by add and edit: a null reason gives an empty form with the switch on, the new-reason
    /// title and Id 0 when saved.
    /// </summary>
    private async Task EditReasonAsync(PenaltyReason? reason)
    {
        if (_session is null)
        {
            return;
        }
        var name = new TextBox { Header = "Название", Text = reason?.Name ?? string.Empty };
        var amount = new TextBox { Header = "Сумма по умолчанию, руб.", Text = Amount(reason?.DefaultAmount ?? 0) };
        var description = new TextBox { Header = "Описание", Text = reason?.Description ?? string.Empty };
        var active = new ToggleSwitch { Header = "Активна", IsOn = reason?.IsActive ?? true };
        var panel = new StackPanel { Spacing = 10 };
        foreach (FrameworkElement element in new FrameworkElement[] { name, amount, description, active })
        {
            panel.Children.Add(element);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = reason is null ? "Новая причина" : "Причина штрафа",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The reason is rebuilt from the form fields, with a blank description stored as null and
        // the current UTC time.
        var saving = await Coordinator().SavePenaltyReasonAsync(_session, new PenaltyReason(
            reason?.Id ?? 0,
            name.Text,
            ParseAmount(amount.Text),
            string.IsNullOrWhiteSpace(description.Text) ? null : description.Text.Trim(),
            active.IsOn,
            DateTimeOffset.UtcNow,
            false));
        StateText.Text = saving.Success ? "Причина поставлена в очередь отправки" : saving.ErrorMessage ?? "Не вышло";
        if (saving.Success)
        {
            await ReloadAsync();
        }
    }

    /// <summary>
    /// White rounded card with a themed border, used for both reason and penalty entries.
    /// </summary>
    private static Border Card(StackPanel content) => new()
    {
        Child = content,
        Padding = new Microsoft.UI.Xaml.Thickness(16, 12, 16, 12),
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
        BorderBrush = Brush("BorderBrush"),
        BorderThickness = new Microsoft.UI.Xaml.Thickness(1)
    };
    private static TextBlock Header(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) };
    /// <summary>
    /// BodyMutedTextStyle must be present in the application resources.
    /// </summary>
    private static TextBlock Muted(string text) => new() { Text = text, Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"] };

    /// <summary>
    /// Accepts a comma or a dot as the decimal mark and returns kopecks rounded half away from
    /// zero, so "12,345" becomes 12.345, times 100 is 1234.5, rounded to 1235. Text that does not
    /// parse gives 0.
    /// </summary>
    private static long ParseAmount(string? text) => decimal.TryParse((text ?? string.Empty).Replace(',', '.').Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? (long)decimal.Round(parsed * 100, MidpointRounding.AwayFromZero) : 0;
    /// <summary>
    /// Formats kopecks as roubles with up to two decimals, an invariant dot and no sign, so 1250
    /// gives 12.5 and -1200 gives 12.
    /// </summary>
    private static string Amount(long kopecks) => (Math.Abs(kopecks) / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    private async void RefreshButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Asks the App for a salary coordinator on each call instead of keeping one in a field.
    /// </summary>
    private static SalaryCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator();
    /// <summary>
    /// The gate's IsOpen result for the role is combined with the role itself in
    /// SalaryRules.CanOpen.
    /// </summary>
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    /// <summary>
    /// Casts the application resource to a solid brush, so the key must exist in application
    /// resources.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(string key) => (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
