/*
 * Edits the server's Telegram notification settings through a form built in code, sending changes
 * via the Telegram configuration controller as a command that is first prepared as a pending entry
 * and then sent. Load fetches a session snapshot, checks it against the navigation context and
 * edit permission, reconciles and reads the configuration and any pending command, then fills the
 * form. Save prepares a new pending command only when none exists, otherwise resends the existing
 * one, and clears it once the server returns the saved configuration. The busy, pending, current
 * and needsRefresh fields together decide what UpdateControls enables.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using FuneralCRM.Application.CoreApi;
using FuneralCRM.Application.Presentation;

namespace FuneralCRM.WinUI;

public sealed partial class CoreTelegramConfigurationPage : Page
{
    /// <summary>
    /// Services are reached through the running App instance; the cast assumes Application.Current
    /// is that App.
    /// </summary>
    private static App Host => (App)Microsoft.UI.Xaml.Application.Current;
    public event EventHandler? BackRequested;
    private readonly TextBlock state;
    private readonly ToggleSwitch enabled;
    private readonly TextBox admins, crew;
    private readonly PasswordBox token;
    private readonly CheckBox clear;
    private readonly Button save, refresh;
    /// <summary>
    /// Set from the navigation parameter and cleared on leaving; async work compares against it to
    /// drop results that arrive after the page changed context.
    /// </summary>
    private PresentationContext? context;
    /// <summary>
    /// Created for each visit and cancelled on leaving, so in-flight loads and saves stop
    /// delivering results.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private CoreSnapshot? snapshot;
    /// <summary>
    /// current is the last configuration read or saved; pending is an unconfirmed save command,
    /// which blocks new edits until it is sent.
    /// </summary>
    private CoreTelegramConfiguration? current;
    private CoreTelegramConfigurationPending? pending;
    /// <summary>
    /// busy serialises Load and Save; needsRefresh is set after a version conflict with no pending
    /// command and blocks saving until Load succeeds.
    /// </summary>
    private bool busy, needsRefresh;

    public CoreTelegramConfigurationPage()
    {
        state = new TextBlock { TextWrapping = TextWrapping.Wrap };
        enabled = new ToggleSwitch { Header = "Рассылка включена" };
        admins = new TextBox { Header = "Чат администраторов" };
        crew = new TextBox { Header = "Чат бригады" };
        token = new PasswordBox { Header = "Новый токен бота", PasswordRevealMode = PasswordRevealMode.Hidden };
        clear = new CheckBox { Content = "Удалить сохранённый токен" };
        save = new Button { Content = "Сохранить" };
        refresh = new Button { Content = "Проверить результат / обновить" };
        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 14, MaxWidth = 900 };
        var back = new Button { Content = "Назад" };
        // Leaving is ignored while a load or save is running.
        back.Click += (_, _) => { if (!busy) BackRequested?.Invoke(this, EventArgs.Empty); };
        panel.Children.Add(back);
        panel.Children.Add(new TextBlock { Text = "Настройки Telegram", FontSize = 26 });
        panel.Children.Add(new TextBlock { Text = "Токен передаётся на сервер и не возвращается в приложение. Оставьте поле пустым, чтобы сохранить текущий токен. Сохранение не отправляет тестовое сообщение.", TextWrapping = TextWrapping.Wrap });
        foreach (var item in new UIElement[] { state, enabled, admins, crew, token, clear, save, refresh }) panel.Children.Add(item);
        Content = new ScrollViewer { Content = panel };
        save.Click += async (_, _) => await Save();
        refresh.Click += async (_, _) => await Load();
        // Checking clear wipes any typed token, and UpdateControls then disables the token box
        // because clear is checked.
        clear.Checked += (_, _) => { token.Password = ""; UpdateControls(); };
        clear.Unchecked += (_, _) => UpdateControls();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or differently typed parameter leaves context null, which makes Load and Save
        // return at once.
        context = e.Parameter as PresentationContext;
        lifetime = new CancellationTokenSource();
        await Load();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Cancelling and nulling context make Current return false for any awaiting continuation,
        // so late results never touch the form.
        lifetime?.Cancel(); lifetime?.Dispose(); lifetime = null; context = null;
        // The typed token and the controller's remembered secrets are dropped on every exit.
        token.Password = ""; Host.CoreOrders.TelegramConfiguration.ForgetSecrets();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// True only if the operation still belongs to the active context and was not cancelled;
    /// checked after awaits before writing UI state.
    /// </summary>
    private bool Current(PresentationContext c, CancellationToken ct) => context == c && !ct.IsCancellationRequested;

    private void UpdateControls()
    {
        var readable = !busy && pending is null && current is not null && !needsRefresh;
        crew.IsEnabled = clear.IsEnabled = admins.IsEnabled = enabled.IsEnabled = readable;
        // && binds tighter than ||: the box opens either to re-enter the token for a pending
        // replace command whose body the controller does not report as frozen, or for normal
        // editing while the stored token is not being cleared.
        token.IsEnabled = !busy && pending?.SecretMode == "replace" && snapshot is not null
            && !Host.CoreOrders.TelegramConfiguration.HasFrozenBody(snapshot, pending)
            || readable && !clear.IsChecked.GetValueOrDefault();
        // A pending command can be resent even without a current configuration, but a required
        // refresh blocks both paths.
        save.IsEnabled = !busy && !needsRefresh && (current is not null || pending is not null);
        refresh.IsEnabled = !busy;
        save.Content = pending is null ? "Сохранить" : "Повторить исходное сохранение";
    }

    private async Task Load()
    {
        if (busy || context is null || lifetime is null) return;
        busy = true; UpdateControls();
        // Context and token are captured now so later checks compare against the values this load
        // started with.
        var expected = context; var ct = lifetime.Token;
        try
        {
            var loaded = await Host.CoreClient.Session.SnapshotAsync(ct);
            expected.Validate(loaded);
            // Missing edit rights are raised as a forbidden CoreApiException so they reach the
            // same message mapping as server errors.
            if (!CoreTelegramConfigurationController.CanEdit(loaded))
                throw new CoreApiException("forbidden", 403);
            snapshot = loaded;
            var controller = Host.CoreOrders.TelegramConfiguration;
            var reconciled = await controller.ReconcileAsync(loaded, ct);
            var pendingLoaded = await controller.PendingAsync(loaded, ct);
            // A non-null reconciled result is used directly and skips ReadAsync.
            var configuration = reconciled ?? await controller.ReadAsync(loaded, ct);
            // A stale or cancelled load returns here without changing fields; finally still clears
            // busy.
            if (!Current(expected, ct)) return;
            current = configuration; pending = pendingLoaded; needsRefresh = false; token.Password = "";
            var draft = CoreTelegramConfigurationController.DisplayDraft(configuration, pendingLoaded);
            enabled.IsOn = draft.Enabled;
            admins.Text = draft.AdminsChatId ?? "";
            crew.Text = draft.CrewChatId ?? "";
            // A pending clear command keeps the checkbox ticked so a retry shows it.
            clear.IsChecked = pendingLoaded?.SecretMode == "clear";
            state.Text = pendingLoaded is null
                ? $"Версия: {configuration.Version}. Токен {(configuration.BotTokenConfigured ? "настроен" : "не настроен")}. " +
                    (configuration.SecretStorageReady ? "Серверное защищённое хранилище готово." : "Серверное защищённое хранилище пока не настроено.")
                : "Исходное сохранение ещё не подтверждено. Новая команда заблокирована. Для повтора после перезапуска введите тот же токен, если он менялся.";
        }
        catch (OperationCanceledException) { }
        catch (CoreApiException ex)
        {
            if (Current(expected, ct)) state.Text = Error(ex.Code);
        }
        catch (Exception)
        {
            if (Current(expected, ct)) state.Text = "Не удалось загрузить настройки. Повторите обновление.";
        }
        finally
        {
            // Runs on every path, including early returns, so controls are never left locked.
            busy = false; UpdateControls();
        }
    }

    private async Task Save()
    {
        // Save needs a snapshot from an earlier successful Load.
        if (busy || context is null || lifetime is null || snapshot is null) return;
        busy = true; UpdateControls();
        var expected = context; var ct = lifetime.Token;
        try
        {
            var controller = Host.CoreOrders.TelegramConfiguration;
            var loaded = await Host.CoreClient.Session.SnapshotAsync(ct);
            expected.Validate(loaded);
            // Only the first attempt builds a command from the form; later attempts resend the
            // existing pending one without reading the fields.
            if (pending is null)
            {
                if (current is null || needsRefresh) return;
                // Blank or whitespace-only input is passed as null, meaning keep the stored token.
                var replacement = string.IsNullOrWhiteSpace(token.Password) ? null : token.Password;
                pending = await controller.PrepareAsync(loaded, current.Version,
                    new CoreTelegramConfigurationDraft(enabled.IsOn, Null(admins.Text), Null(crew.Text)), replacement,
                    clear.IsChecked.GetValueOrDefault(), ct);
            }
            // The token is passed again on send so a resent replace command can carry the
            // re-entered token; an empty box sends null.
            var saved = await controller.SendPendingAsync(loaded,
                string.IsNullOrEmpty(token.Password) ? null : token.Password, ct);
            if (!Current(expected, ct)) return;
            // Success clears the pending command and the clear flag, returning the form to normal
            // editing.
            current = saved; pending = null; token.Password = ""; clear.IsChecked = false;
            state.Text = "Настройки сохранены. Тестовое сообщение не отправлялось.";
        }
        catch (OperationCanceledException) { }
        catch (CoreApiException ex)
        {
            if (Current(expected, ct))
            {
                // After an error pending is re-read from the controller; if that read fails,
                // pending keeps its prior value, including one just prepared.
                try { pending = await Host.CoreOrders.TelegramConfiguration.PendingAsync(snapshot, ct); } catch { }
                // Example: version_conflict with no pending command sets needsRefresh, disabling
                // Save until the next Load; a conflict with a pending command leaves Save enabled
                // for a retry.
                needsRefresh = ex.Code == "version_conflict" && pending is null;
                state.Text = Error(ex.Code);
            }
        }
        catch (Exception)
        {
            // Non-API failures leave pending as it stands, so the next Save resends the same
            // command rather than preparing another.
            if (Current(expected, ct))
                state.Text = "Ответ сервера не получен. Исходная команда сохранена; проверьте результат перед новой попыткой.";
        }
        finally
        {
            busy = false; UpdateControls();
        }
    }

    /// <summary>
    /// Example: " -100 " becomes "-100", and a blank chat field becomes null.
    /// </summary>
    private static string? Null(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Any code not listed falls to the last message, which says the save was not confirmed.
    /// </summary>
    private static string Error(string code) => code switch
    {
        "telegram_token_reentry_required" => "Введите исходный токен для повтора этой команды.",
        "telegram_token_reentry_mismatch" => "Введён другой токен. Для повтора нужен исходный токен.",
        "version_conflict" => "Настройки изменились. Обновите их перед новым сохранением.",
        "invalid_bot_token" => "Проверьте формат токена бота.",
        "invalid_telegram_chat" => "ID чата должен быть числом; допускается минус в начале.",
        "telegram_secret_storage_unavailable" => "Защищённое хранилище сервера пока не готово. Команда сохранена.",
        "forbidden" => "Настройки доступны только управляющим организации.",
        _ => "Сохранение не подтверждено. Проверьте результат; новая команда не создаётся автоматически."
    };
}
