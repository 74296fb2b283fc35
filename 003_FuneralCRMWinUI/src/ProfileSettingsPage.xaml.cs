/*
 * Shows the signed-in employee's profile and lets them edit and save their work phone number. On
 * navigation the page takes the AuthSession parameter, loads a profile view through the profile
 * coordinator and renders it. As the user types, a preview shows the normalized number, or a
 * format hint if it is invalid. Saving goes through the same coordinator, after which the page
 * re-reads the session from the app's session host. The session and the load cancellation source
 * are shared across these steps, and each new load cancels the previous one.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.Profile;
using FuneralCRM.Domain.Staff;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace FuneralCRM.WinUI;

/// <summary>
/// Профиль сотрудника: имя, почта, роль и рабочий номер телефона. Номер нормализуется, проверяется
/// и сохраняется через координатор профиля; на сервер он уходит при первой связи.
/// </summary>
public sealed partial class ProfileSettingsPage : Page
{
    /// <summary>
    /// Set from the navigation parameter. While it is null, loading and saving do nothing. After a
    /// successful save it is replaced by the host's current copy.
    /// </summary>
    private AuthSession? _session;
    private CancellationTokenSource? _loadCancellation;

    public ProfileSettingsPage() => InitializeComponent();

    /// <summary>Вернуться в оболочку (без сохранения).</summary>
    public event EventHandler? BackRequested;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The `as` cast yields null for any other parameter type, which leads to the unavailable
        // state with saving disabled.
        _session = e.Parameter as AuthSession;

        if (_session is null)
        {
            StateText.Text = "Сессия пользователя недоступна.";
            SaveButton.IsEnabled = false;
            return;
        }

        await ReloadAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling here keeps a load that is still running from rendering into a page the user
        // has already left.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
        base.OnNavigatedFrom(e);
    }

    private async Task ReloadAsync()
    {
        if (_session is null)
        {
            return;
        }

        // Each reload cancels and replaces the previous source, so only the most recent load can
        // reach Render.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;
        StateText.Text = "Загрузка...";

        try
        {
            var view = await ((App)Microsoft.UI.Xaml.Application.Current).CreateProfileCoordinator()
                .LoadAsync(_session, token);
            // A load that completes without throwing after cancellation still returns a view, and
            // this check drops it.
            if (token.IsCancellationRequested)
            {
                return;
            }
            Render(view);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Render(ProfileView view)
    {
        NameText.Text = string.IsNullOrWhiteSpace(view.Name) ? "Без имени" : view.Name;
        EmailText.Text = view.Email;
        RoleText.Text = StaffDirectory.RoleTitle(view.Role);
        // The coordinator's error message takes precedence; the email is shown only when there is
        // no error.
        StateText.Text = view.ErrorMessage ?? view.Email;
        PhoneBox.Text = view.Phone ?? string.Empty;
        UpdatePreview();

        PendingText.Visibility = view.PendingPhone ? Visibility.Visible : Visibility.Collapsed;

        // The bar opens only when the view reports two or more numbers; with zero or one it is
        // closed, so a bar from an earlier render is cleared.
        if (view.ConflictingPhones.Count > 1)
        {
            ConflictBar.Message = "В карточке сотрудника записаны разные номера: "
                + string.Join(", ", view.ConflictingPhones)
                + ". Звонки идут по первому. Сохраните верный номер — остальные приведёт в порядок администратор.";
            ConflictBar.IsOpen = true;
        }
        else
        {
            ConflictBar.IsOpen = false;
        }
    }

    private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // This holds the raw text as typed; the normalized form is computed below.
        var normalized = PhoneBox.Text;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            PreviewText.Text = "Номер не задан — звонки из приложения к вам не придут.";
            return;
        }

        var canonical = FuneralCRM.Domain.Security.PhoneNumber.Normalize(normalized);
        // The preview only informs the user. The typed text is saved unchanged, and any checks on
        // save are left to the coordinator.
        PreviewText.Text = FuneralCRM.Domain.Security.PhoneNumber.IsValid(canonical)
            ? "Будет сохранено: " + canonical
            : "Номер вводится в формате +375291234567";
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null)
        {
            return;
        }

        // Disabling the button stops a second save from starting while one is in flight. The
        // finally block turns it back on after both success and failure.
        SaveButton.IsEnabled = false;
        try
        {
            var result = await ((App)Microsoft.UI.Xaml.Application.Current).CreateProfileCoordinator()
                .SavePhoneAsync(_session, PhoneBox.Text);

            if (!result.Success)
            {
                StateText.Text = result.ErrorMessage ?? "Не удалось сохранить номер.";
                return;
            }

            // Координатор обновил сессию — подхватываем её актуальную копию.
            _session = ((App)Microsoft.UI.Xaml.Application.Current).SessionHost.Current ?? _session;
            StateText.Text = "Номер сохранён и уйдёт на сервер при первой связи.";
            PendingText.Visibility = Visibility.Visible;
            // The input is replaced with the coordinator's normalized number when one is returned;
            // otherwise the typed text stays.
            PhoneBox.Text = result.Normalized ?? PhoneBox.Text;
            UpdatePreview();
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
