/*
 * Shows salary scheme settings for each staff member and lets an allowed role edit them.
 * Navigating to the page checks the session role against SalaryRules.CanOpen and the admin gate
 * state; a denied role sees only the access panel. Otherwise ReloadAsync fetches a salary snapshot
 * and the staff list through a coordinator taken from the App, and Render builds one card per
 * person. Each card's button opens an edit dialog whose save goes through the coordinator and then
 * reloads. One CancellationTokenSource is shared by reloads and navigation, so a newer load or
 * leaving the page cancels the pending one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Security;
using FuneralCRM.Application.Salary;
using FuneralCRM.Domain.Salary;
using FuneralCRM.Domain.Security;
using FuneralCRM.Domain.Staff;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

public sealed partial class StaffPaymentSettingsPage : Page
{
    private AuthSession? _session;
    private SalarySnapshot? _snapshot;
    private IReadOnlyList<StaffMember> _staff = Array.Empty<StaffMember>();
    /// <summary>
    /// Replaced on every reload and set to null when the page is left; the finally block in
    /// ReloadAsync reads it to decide whether to re-enable the refresh button.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;

    public StaffPaymentSettingsPage()
    {
        InitializeComponent();
    }

    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter type leaves the session null, which maps to UserRole.Unknown for the
        // access check.
        _session = e.Parameter as AuthSession;
        var role = _session?.Role ?? UserRole.Unknown;
        if (!SalaryRules.CanOpen(role, Gate().IsOpen(role)))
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
        // Cancels a load still in progress so its result is not rendered onto a page that is no
        // longer shown.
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
        // Cancelling the previous source first keeps a slower, older load from overwriting the
        // results of this one.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        RefreshButton.IsEnabled = false;
        StateText.Text = "Загрузка...";
        try
        {
            var view = await Coordinator().LoadAsync(_session, token);
            // Cancellation during the first call is detected here; StaffAsync receives the same
            // token and may throw OperationCanceledException instead.
            if (token.IsCancellationRequested) return;
            _snapshot = view.Snapshot;
            _staff = await Coordinator().StaffAsync(_session, token);
            // An error message from the coordinator replaces the count, but the snapshot is still
            // rendered. The count is the larger list: 5 staff with 3 settings shows 5.
            StateText.Text = view.ErrorMessage ?? $"Сотрудников: {Math.Max(_staff.Count, _snapshot.StaffSettings.Count)}";
            Render();
        }
        catch (OperationCanceledException)
        {
            // Navigation away cancels an active server load without mutating the page.
        }
        finally
        {
            // After navigation the field is null, and a cancelled source means this load was
            // superseded, so the button is re-enabled only in neither case.
            var current = _loadCancellation;
            if (current is not null && !current.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    private void Render()
    {
        RowsPanel.Children.Clear();
        // Keys are compared ordinally, and ToDictionary throws if two settings share a StaffId.
        var settings = (_snapshot?.StaffSettings ?? Array.Empty<StaffSalarySettings>()).ToDictionary(item => item.StaffId, StringComparer.Ordinal);
        // When a staff list exists, only active members are shown, each paired with its settings
        // or null, and settings for anyone else are dropped. Otherwise the settings entries alone
        // form the rows.
        var rows = _staff.Count > 0
            ? _staff.Where(member => member.IsActive).Select(member => (member.Uid, member.DisplayName, settings.GetValueOrDefault(member.Uid))).ToArray()
            : settings.Values.Select(item => (item.StaffId, item.StaffName, item)).ToArray();
        if (rows.Length == 0)
        {
            RowsPanel.Children.Add(new TextBlock { Text = "Сотрудников нет", FontSize = 18, Margin = new Thickness(8, 24, 8, 24) });
            return;
        }
        foreach (var row in rows.OrderBy(row => row.Item2, StringComparer.CurrentCultureIgnoreCase))
        {
            RowsPanel.Children.Add(Card(row.Item1, row.Item2, row.Item3));
        }
    }

    private Border Card(string staffId, string name, StaffSalarySettings? settings)
    {
        var content = new StackPanel { Spacing = 4 };
        // A blank display name falls back to the staff id so the card always has a title.
        content.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(name) ? staffId : name, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brush("PrimaryBrush") });
        content.Children.Add(new TextBlock { Text = "Схема: " + SalaryTypes.Title(settings?.SalaryType) });
        if (settings is not null)
        {
            if (settings.FixedAmount > 0) content.Children.Add(new TextBlock { Text = "Фикс: " + SalaryRules.Money(settings.FixedAmount) });
            if (settings.PercentOfOrder > 0) content.Children.Add(new TextBlock { Text = "От заказа: " + Percent(settings.PercentOfOrder) });
            // A coefficient of 1 is treated as neutral and left off the card.
            if (settings.PersonalCoefficient != 1) content.Children.Add(new TextBlock { Text = "Коэффициент: " + Number(settings.PersonalCoefficient) });
            if (!string.IsNullOrWhiteSpace(settings.Notes)) content.Children.Add(new TextBlock { Text = settings.Notes, TextWrapping = TextWrapping.Wrap });
            if (!settings.IsActive) content.Children.Add(Muted("Отключена"));
            if (settings.PendingUpload) content.Children.Add(Muted("Ожидает отправки"));
        }
        // The staff id travels in Tag so one shared click handler knows which person to edit.
        var edit = new Button { Content = "Настроить", Tag = staffId, Margin = new Thickness(0, 6, 0, 0) };
        edit.Click += EditButton_Click;
        content.Children.Add(edit);
        return new Border
        {
            Child = content,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1)
        };
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string staffId } || _session is null) return;
        // No settings for this person gives null, and the dialog then opens with defaults: amount
        // 0, percent 0, coefficient 1, active.
        var current = _snapshot?.StaffSettings.FirstOrDefault(item => item.StaffId == staffId);
        var staff = _staff.FirstOrDefault(member => member.Uid == staffId);
        var name = staff?.DisplayName ?? current?.StaffName ?? staffId;
        var type = new ComboBox { Header = "Схема оплаты", MinWidth = 260 };
        foreach (var value in SalaryTypes.All) type.Items.Add(SalaryTypes.Title(value));
        // IndexOf returns -1 for a type missing from SalaryTypes.All, and Math.Max turns that into
        // the first entry.
        type.SelectedIndex = Math.Max(0, SalaryTypes.All.ToList().IndexOf(current?.SalaryType ?? "DEFAULT"));
        var fixedAmount = new TextBox { Header = "Фикс, руб.", Text = Amount(current?.FixedAmount ?? 0) };
        var percent = new TextBox { Header = "% от заказа", Text = PercentValue(current?.PercentOfOrder ?? 0) };
        var coefficient = new TextBox { Header = "Персональный коэффициент", Text = Number(current?.PersonalCoefficient ?? 1) };
        var notes = new TextBox { Header = "Заметка", Text = current?.Notes ?? string.Empty };
        var active = new ToggleSwitch { Header = "Активна", IsOn = current?.IsActive ?? true };
        var panel = new StackPanel { Spacing = 10 };
        foreach (FrameworkElement element in new FrameworkElement[] { type, fixedAmount, percent, coefficient, notes, active }) panel.Children.Add(element);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = name,
            Content = new ScrollViewer { Content = panel, MaxHeight = 480 },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // SelectedIndex is -1 when nothing is selected, which is clamped to the first scheme.
        var saveType = SalaryTypes.All[Math.Max(0, type.SelectedIndex)];
        // Text that cannot be parsed is saved as amount 0, percent 0 or coefficient 1 rather than
        // rejected. Blank notes become null, and the timestamp is the current UTC time.
        var result = await Coordinator().SaveStaffSettingsAsync(_session, new StaffSalarySettings(
            staffId, name, saveType, ParseAmount(fixedAmount.Text), ParsePercent(percent.Text), 0, ParseCoefficient(coefficient.Text),
            active.IsOn, string.IsNullOrWhiteSpace(notes.Text) ? null : notes.Text.Trim(), DateTimeOffset.UtcNow));
        StateText.Text = result.Success ? "Схема поставлена в очередь отправки" : result.ErrorMessage ?? "Не вышло";
        // A reload on success makes the card show the new values and their pending-upload mark.
        if (result.Success) await ReloadAsync();
    }

    private static long ParseAmount(string? text)
    {
        // The comma is replaced before parsing, so "1500,5" reads as 1500.5, and "1,500" reads as
        // 1.5 rather than one thousand five hundred.
        if (!decimal.TryParse((text ?? string.Empty).Replace(',', '.').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return 0;
        // Stored in kopecks: 1500.505 × 100 = 150050.5, which rounds away from zero to 150051.
        return (long)Math.Round(value * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts typed percent to a share: "12,5" gives 0.125, and "150" is clamped to 100, giving
    /// 1.0.
    /// </summary>
    private static double ParsePercent(string? text) => double.TryParse((text ?? string.Empty).Replace(',', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 0, 100) / 100 : 0;

    /// <summary>
    /// Zero, negative or unparseable input falls back to the neutral coefficient 1.
    /// </summary>
    private static double ParseCoefficient(string? text) => double.TryParse((text ?? string.Empty).Replace(',', '.').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 1;
    /// <summary>
    /// Inverse of ParseAmount for the edit field: 150050 kopecks gives "1500.5".
    /// </summary>
    private static string Amount(long kopecks) => ((decimal)kopecks / 100).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses invariant formatting so the edit field text parses back through ParsePercent unchanged.
    /// </summary>
    private static string PercentValue(double share) => (share * 100).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// For display only, with Russian formatting: 0.125 gives "12,5%".
    /// </summary>
    private static string Percent(double share) => (share * 100).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + "%";
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static TextBlock Muted(string text) => new() { Text = text, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyMutedTextStyle"] };
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// A new coordinator is created by the App on each call rather than kept by the page.
    /// </summary>
    private static SalaryCoordinator Coordinator() => ((App)Microsoft.UI.Xaml.Application.Current).CreateSalaryCoordinator();
    private static AdminGateCoordinator Gate() => ((App)Microsoft.UI.Xaml.Application.Current).AdminGate;
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
