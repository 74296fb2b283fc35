/*
 * Runs the sign-in screen, which has three paths: restoring a saved Core API session when the page
 * loads, an email-and-password Core API login, and a coordinator sign-in used whenever the UNP box
 * is filled. A successful Core sign-in fetches the read context, plays a short light animation and
 * opens the preview page. A successful coordinator sign-in opens the main page with its session.
 * Both clear the back stack. Every call takes the page's lifetime token, which is cancelled on
 * unload. UI updates check it first, and the busy flag blocks overlapping actions.
 */
using FuneralCRM.Application.Authentication;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;
using FuneralCRM.Infrastructure.CoreApi;
using FuneralCRM.Persistence.Authentication;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FuneralCRM.WinUI;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Taken from the running App once, then shared by restore, login, logout and password reset.
    /// </summary>
    readonly CoreApiClient client;
    /// <summary>
    /// Cancelled when the page unloads, so awaited work that ends later leaves the UI alone and
    /// does not navigate.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// busy is written only by SetBusy. skipRestore is set in OnNavigatedTo and read by Restore
    /// when Loaded fires.
    /// </summary>
    bool busy, skipRestore;
    /// <summary>
    /// Holds the preview task that ShowContext starts. SubmitAsync awaits it, so the form stays
    /// busy until the preview navigates or fails.
    /// </summary>
    Task preview = Task.CompletedTask;
    public LoginPage()
    {
        InitializeComponent();
        PrivacyLink.NavigateUri = new Uri("https://talnenia.example/privacy.html");
        client = ((App)Microsoft.UI.Xaml.Application.Current).CoreClient;
        Loaded += Restore;
        Unloaded += (_, _) => lifetime.Cancel();
    }
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // For example, arriving with SkipRestore true skips the saved-session restore, shows the
        // sign-out button and displays the invalid-credentials text under the "unauthorized" code.
        skipRestore = e.Parameter is LoginNavigation { SkipRestore: true };
        if (skipRestore) { SignOutButton.Visibility = Visibility.Visible; ShowError("unauthorized"); }
    }
    async void Restore(object sender, RoutedEventArgs e)
    {
        // Saved UNP and email are filled in even when the restore is skipped.
        await FillPreferencesAsync();
        // A null result means no saved session, so nothing is shown. A 401 is also ignored
        // silently, and only other failures show the network message.
        try { if (!skipRestore && await client.RestoreAsync(lifetime.Token) is { } context) ShowContext(context); }
        catch (OperationCanceledException) { }
        catch (CoreApiException exception) when (exception.Status == 401) { }
        catch { ShowError("network"); }
    }
    async void LoginButton_Click(object sender, RoutedEventArgs e) => await SubmitAsync();
    async void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter does nothing while a request runs. Marking the event handled keeps the key from
        // being processed further.
        if (e.Key != Windows.System.VirtualKey.Enter || busy) return;
        e.Handled = true;
        await SubmitAsync();
    }
    async Task SubmitAsync()
    {
        // Repeats the busy check because the click path reaches this method without one.
        if (busy) return;
        ErrorText.Visibility = Visibility.Collapsed;
        // With a UNP the form signs in to the organisation's Firebase mode; without one, to the
        // Core API.
        if (!string.IsNullOrWhiteSpace(UnpBox.Text))
        {
            await SignInFirebaseAsync();
            return;
        }
        // Checked only on the Core path: whitespace is enough to reject the email, but any
        // non-empty password passes.
        if (string.IsNullOrWhiteSpace(EmailBox.Text) || PasswordBox.Password.Length == 0)
        {
            ShowError("invalid_credentials");
            return;
        }
        SetBusy(true);
        // If the context cannot open, preview is still the previous task (at first already
        // complete), so the await returns at once.
        try { ShowContext(await client.LoginAsync(EmailBox.Text, PasswordBox.Password, lifetime.Token)); await preview; }
        catch (OperationCanceledException) { }
        catch (CoreApiException exception)
        {
            // These five codes leave the sign-out button visible; any other code hides it.
            SignOutButton.Visibility = exception.Code is "organization_assignment_required" or "membership_unavailable" or "country_configuration_required" or "credential_cleanup_failed" or "remote_logout_unconfirmed" ? Visibility.Visible : Visibility.Collapsed;
            ShowError(exception.Code);
        }
        catch { ShowError("network"); }
        finally { PasswordBox.Password = ""; SetBusy(false); }
    }
    /// <summary>
    /// The coordinator validates the UNP, email and password itself and gives the message for any
    /// failure; a success opens the Firebase shell and remembers the UNP and email.
    /// </summary>
    async Task SignInFirebaseAsync()
    {
        var app = (App)Microsoft.UI.Xaml.Application.Current;
        // A new coordinator is made per attempt, and its State supplies the failure text below.
        var coordinator = app.CreateLoginCoordinator();
        SetBusy(true);
        try
        {
            var result = await coordinator.SignInAsync(UnpBox.Text, EmailBox.Text, PasswordBox.Password, lifetime.Token);
            // A non-success outcome and a success without a session are both treated as failure. A
            // null message shows as empty text.
            if (result.Outcome != LoginOutcome.Success || result.Session is not { } session)
            {
                ShowMessage(coordinator.State.ErrorMessage ?? string.Empty);
                return;
            }
            // The trimmed UNP and email are saved. A save failure is logged by exception type only
            // and does not stop the sign-in, but cancellation reaches the outer catch.
            try { await app.CreateLoginPreferencesStore().SaveAsync(new LoginPreferences(UnpBox.Text.Trim(), EmailBox.Text.Trim()), lifetime.Token); }
            catch (Exception error) when (error is not OperationCanceledException) { UiDiagnostics.Write("LoginPage preferences: " + error.GetType().Name); }
            // The page may have unloaded during the save, so navigation is skipped.
            if (lifetime.IsCancellationRequested) return;
            Frame.Navigate(typeof(MainPage), session);
            Frame.BackStack.Clear();
        }
        catch (OperationCanceledException) { }
        catch { ShowError("network"); }
        finally { PasswordBox.Password = ""; SetBusy(false); }
    }
    async Task FillPreferencesAsync()
    {
        try
        {
            // Leaves the boxes untouched when nothing is saved or the page is gone. Every
            // exception, cancellation included, is only logged.
            if (await ((App)Microsoft.UI.Xaml.Application.Current).CreateLoginPreferencesStore().LoadAsync(lifetime.Token) is not { } saved || lifetime.IsCancellationRequested) return;
            UnpBox.Text = saved.Unp;
            EmailBox.Text = saved.Email;
        }
        catch (Exception error) { UiDiagnostics.Write("LoginPage preferences: " + error.GetType().Name); }
    }
    void ShowContext(FuneralCRM.Application.CoreApi.CoreContext context)
    {
        if (lifetime.IsCancellationRequested) return;
        SignOutButton.Visibility = Visibility.Visible;
        // When the context cannot open, its State is used as an error code, so unknown states get
        // the generic message.
        if (context.CanOpen) preview = OpenCorePreviewAsync();
        else ShowError(context.State);
    }
    async Task OpenCorePreviewAsync()
    {
        try
        {
            // The presentation is fetched before the animation, and the cancellation check after
            // each await stops navigation from an unloaded page.
            var presentation = await ((App)Microsoft.UI.Xaml.Application.Current).CoreReads.ContextAsync(lifetime.Token);
            if (lifetime.IsCancellationRequested) return;
            await PlaySuccessTransitionAsync();
            if (lifetime.IsCancellationRequested) return;
            // The built-in transition is suppressed because the light pass has just played.
            Frame.Navigate(typeof(CoreReadPreviewPage), presentation, new SuppressNavigationTransitionInfo());
            Frame.BackStack.Clear();
        }
        catch (OperationCanceledException) { }
        catch { ShowError("network"); }
    }
    async Task PlaySuccessTransitionAsync()
    {
        LoginButton.IsEnabled = false;
        LoginButtonText.Visibility = Visibility.Collapsed;
        LoginProgress.Visibility = Visibility.Visible;
        LoginProgress.IsActive = true;
        LightPass.Visibility = Visibility.Visible;
        // Opacity rises from 0 to 0.94 over 180 ms. The 190 ms delay below lets it finish before
        // navigation.
        var animation = new DoubleAnimation { From = 0, To = 0.94, Duration = TimeSpan.FromMilliseconds(180), EnableDependentAnimation = true };
        Storyboard.SetTarget(animation, LightPass);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard(); storyboard.Children.Add(animation); storyboard.Begin();
        await Task.Delay(190);
    }
    void ShowError(string code)
    {
        if (lifetime.IsCancellationRequested) return;
        // Unmatched codes, including "network" and null, fall to the generic connection message.
        // For example, "rate_limited" maps to the too-many-attempts text.
        ErrorText.Text = code switch {
            "workspace_pending" => "Вход подтверждён. Рабочее пространство Windows готовится к подключению. Данные организации сохранены на сервере.",
            "organization_assignment_required" => "Организация ещё не назначена. Свяжитесь с поддержкой TalneNia.",
            "membership_unavailable" => "Доступ к организации отозван. Свяжитесь с её руководителем.",
            "country_configuration_required" => "Настройки страны организации ещё готовятся. Свяжитесь с поддержкой.",
            "service_unavailable" => "Доступ организации пока не открыт. Проверьте активацию или свяжитесь с поддержкой.",
            "credential_cleanup_failed" => "Не удалось удалить сохранённый вход с этого устройства. Нажмите «Выйти из аккаунта» ещё раз.",
            "remote_logout_unconfirmed" => "На устройстве выполнен выход. Сервер не подтвердил завершение сеанса; при необходимости повторите вход и выход.",
            "recovery_unavailable" => "Восстановление пароля пока недоступно. Свяжитесь с поддержкой TalneNia.",
            "invalid_context" => "Настройки организации не поддерживаются этой версией. Обновите приложение или свяжитесь с поддержкой.",
            "invalid_credentials" or "unauthorized" => "Неверный email или пароль. Проверьте данные и попробуйте ещё раз.",
            "too_many_requests" or "rate_limited" or "try_later" => "Слишком много попыток входа. Подождите немного и попробуйте снова.",
            _ => "Не удалось проверить доступ. Проверьте соединение и повторите попытку."
        }; ErrorText.Visibility = Visibility.Visible;
    }
    void ShowMessage(string text)
    {
        // Shows coordinator text as given, without code mapping.
        if (lifetime.IsCancellationRequested) return;
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
    void SetBusy(bool value)
    {
        // Every input, the login button, the progress ring and the button label switch together,
        // so the form cannot be edited mid-request.
        busy = value;
        UnpBox.IsEnabled = !value;
        EmailBox.IsEnabled = !value;
        PasswordBox.IsEnabled = !value;
        LoginButton.IsEnabled = !value;
        LoginProgress.IsActive = value;
        LoginProgress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        LoginButtonText.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
    }
    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        SetBusy(true);
        try
        {
            // Success hides the sign-out button and any error. On "credential_cleanup_failed" the
            // button stays visible so the user can retry, and on unexpected errors it also stays.
            await client.LogoutAsync(lifetime.Token);
            SignOutButton.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Collapsed;
        }
        catch (CoreApiException exception) { SignOutButton.Visibility = exception.Code == "credential_cleanup_failed" ? Visibility.Visible : Visibility.Collapsed; ShowError(exception.Code); }
        catch { SignOutButton.Visibility = Visibility.Visible; ShowError("network"); }
        finally { PasswordBox.Password = ""; SetBusy(false); }
    }
    /// <summary>
    /// Both hosted-page links open only after the legal consent dialog and are not blocked by busy.
    /// </summary>
    async void Apply_Click(object sender, RoutedEventArgs e) => await LegalDialogs.LaunchAfterConsentAsync(XamlRoot, "Создать организацию", CoreApiClient.HostedPage("apply"));
    async void Join_Click(object sender, RoutedEventArgs e) => await LegalDialogs.LaunchAfterConsentAsync(XamlRoot, "Принять приглашение", CoreApiClient.HostedPage("join"));
    async void Recovery_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // The recovery message is written directly rather than through ShowError.
        if (string.IsNullOrWhiteSpace(EmailBox.Text)) { ErrorText.Text = "Укажите email для восстановления пароля."; ErrorText.Visibility = Visibility.Visible; return; }
        SetBusy(true);
        // After any successful request the same neutral text is shown, whether or not the address
        // exists. A 503 maps to "recovery_unavailable", and other errors map by their code.
        try { await client.RequestPasswordResetAsync(EmailBox.Text, lifetime.Token); ErrorText.Text = "Если для этого адреса доступно восстановление, мы отправим письмо с дальнейшими действиями."; ErrorText.Visibility = Visibility.Visible; }
        catch (OperationCanceledException) { }
        catch (CoreApiException exception) { ShowError(exception.Status == 503 ? "recovery_unavailable" : exception.Code); }
        catch { ShowError("network"); }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Placement needs both the root size and the image's pixel size, so it reruns when either
    /// becomes known or changes.
    /// </summary>
    void Root_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceBackground();
    void BackgroundImage_ImageOpened(object sender, RoutedEventArgs e) => PlaceBackground();
    void PlaceBackground()
    {
        // Returns until the bitmap has decoded to a non-zero pixel size.
        if (BackgroundImage.Source is not Microsoft.UI.Xaml.Media.Imaging.BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } source) return;
        var placement = FuneralCRM.Domain.Presentation.CoverCrop.Place(Root.ActualWidth, Root.ActualHeight, source.PixelWidth, source.PixelHeight, 0.5, 0.58);
        BackgroundImage.Width = placement.Width; BackgroundImage.Height = placement.Height;
        // The image sits on a canvas and is positioned through the attached Left and Top
        // properties.
        Canvas.SetLeft(BackgroundImage, placement.Left); Canvas.SetTop(BackgroundImage, placement.Top);
    }
}
